/*
 * Exposes the application version string from AtlasSolvavexResources as a static property.
 */
using System;
using DrariTec.Utilities;


namespace DrariTec

{

    public class AtlasAppVersion

    {

        public static string Version => AtlasSolvavexResources.AppVersion;

    }
}
