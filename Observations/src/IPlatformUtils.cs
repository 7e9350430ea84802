/*
 * Declares the platform-specific services that shared code resolves at runtime: a SQLite
 * connection opened with an init callback, theme detection, storage and HTML base paths, and JPEG
 * resizing.
 */
using System;
using SQLite;

namespace Observations
{
    public interface IPlatformUtils
    {
        SQLiteConnection GetDatabaseConnection(string dbFileName, Action<SQLiteConnection> dbInitFunc);
        bool UsingDarkTheme();
        string GetDocumentsDirectory();
        string GetLocalHTMLBaseURL();
        byte[] ResizePhoto(byte[] jpegData, int MaxSize, float jpegQualityPercentage, int? exifOrientationOverride = null);
        byte[] ResizePhoto(byte[] jpegData, int MaxSize, float jpegQualityPercentage, out float calculatedAspect, int? exifOrientationOverride = null);
    }
}
