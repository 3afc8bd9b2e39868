/*
 * Checks once, at construction, whether the running version is at least the version stored as a
 * database extended property, and writes the running version back when it is newer. The
 * constructor reads the stored value, compares the two and writes if needed, all through the given
 * connection, so IsVersionOK and VersionReguired do not change afterwards.
 */
using System;
using Fennotor.Interop.UniV3.UserConnections;


namespace Fennotor.Sync.MWW.HelpClasses;

/// <summary>
/// Result holder whose defaults are Continue = true and an empty Message.
/// </summary>
public class ContinueExecuteResult
{

    public ContinueExecuteResult()
    {
        Continue = true;
        Message = "";
    }

    public bool Continue { get; set; }
    public string Message { get; set; }
}

public class VersionHandler
{
    private IUniClientConnection _connection;
    private Version _version;

    private Version _versionSaved;

    private bool _isVersionEqualOrGreater;

    public bool IsVersionOK => _isVersionEqualOrGreater;
    public Version VersionReguired => _versionSaved;

    public VersionHandler(IUniClientConnection conn, Version ver)
    {
        _connection = conn;
        _version = ver;

        CompareVersionsAndSaveGreater();
    }

    private void CompareVersionsAndSaveGreater()
    {
        _versionSaved = GetVersionFromDatabase();

        // Version.CompareTo treats a null argument as smaller, so when nothing parsable is stored
        // cmp is positive. For example, 2.1 compared with null makes IsVersionOK true and causes
        // the version to be written.
        var cmp = _version.CompareTo(_versionSaved);

        //current version is same or greater then saved
        _isVersionEqualOrGreater = cmp >= 0;
        
        //current version is greater then saved - version update required
        if (cmp > 0)
        {
            SaveVersionToDatabase( _version, _versionSaved );
        }
    }

    private Version GetVersionFromDatabase()
    {
        Version result = null;
        // TryParse leaves result null when the query returns null or text that is not a version
        // string.
        Version.TryParse( _connection.GetSQL<string>( 
            @"SELECT TOP 1 [value]
                                    FROM t..fn_listextendedproperty(
                                                N'MWUOIntegrationVersion'
                                                , default
                                                , default
                                                , default
                                                , default
                                                , default
                                                , default); " ), out result );
        return result;
    }

    private void SaveVersionToDatabase( Version versionNew , Version versionOld)
    {
        // A null old version means the property does not exist yet, so it is added. Otherwise
        // sp_updateextendedproperty overwrites the existing value.
        if (versionOld == null)
        {
            _connection.Execute(
                $@"USE unit_{_connection.ClientNo}
                                EXEC sp_addextendedproperty @name =  N'{Global.Constants.INTEGRATION_VERSION_DB_KEY}'
                                                            , @value = '{versionNew}';");
        }
        else
        {
            _connection.Execute(
                $@"USE unit_{_connection.ClientNo}
                                EXEC sp_updateextendedproperty @name =  N'{Global.Constants.INTEGRATION_VERSION_DB_KEY}'
                                                            , @value = '{versionNew}';");

        }
    }
}
