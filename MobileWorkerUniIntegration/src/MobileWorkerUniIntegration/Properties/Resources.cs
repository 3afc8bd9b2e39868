/*
 * The window's images. The loader animation is a blank placeholder.
 */
using System.Drawing;

namespace MobileWorkerUniIntegration.Properties
{
    internal static class Resources
    {
        internal static Bitmap uo_loader
        {
            get { return new Bitmap(32, 32); }
        }
    }
}
