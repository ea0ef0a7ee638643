using System;
using System.IO;
using OSGeo.GDAL;
using OSGeo.OGR;

namespace Galsanex.Wpf.Services.GDAL;

/// <summary>
/// Points GDAL at the native libraries and data files shipped beside the program (the "gdal"
/// folder: x64/x86 native libraries, "data" for GDAL_DATA, "share" for PROJ). Usable tells whether
/// that folder is there; without it no GDAL export can run.
/// </summary>
public static class MyGdalConfiguration
{
    private static bool _configured;
    private static bool _usable;

    public static bool Usable
    {
        get
        {
            ConfigureGdal();
            return _usable;
        }
    }

    public static void ConfigureGdal()
    {
        if (_configured)
        {
            return;
        }

        _configured = true;
        var gdalRoot = Path.Combine(AppContext.BaseDirectory, "gdal");
        var nativePath = Path.Combine(gdalRoot, Environment.Is64BitProcess ? "x64" : "x86");
        if (!Directory.Exists(nativePath))
        {
            return;
        }

        Environment.SetEnvironmentVariable("PATH", nativePath + ";" + Environment.GetEnvironmentVariable("PATH"));
        Gdal.SetConfigOption("GDAL_DATA", Path.Combine(gdalRoot, "data"));
        Gdal.SetConfigOption("GDAL_DRIVER_PATH", Path.Combine(nativePath, "plugins"));
        Gdal.SetConfigOption("PROJ_LIB", Path.Combine(gdalRoot, "share"));
        _usable = true;
    }

    /// <summary>
    /// Configures GDAL and registers the vector (OGR) drivers.
    /// </summary>
    public static void ConfigureOgr()
    {
        ConfigureGdal();
        Ogr.RegisterAll();
    }
}
