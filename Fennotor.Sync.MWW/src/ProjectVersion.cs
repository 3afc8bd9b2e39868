/// <summary>
/// Version strings for the full release and the assembly metadata.
/// </summary>
internal static class ProjectVersion
{
	public const string FullVersion = "4.16.3";
	public const string AssemblyVersion = "4.16";
	public const string AssemblyFileVersion = "4.16.3";
}
