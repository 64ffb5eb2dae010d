using System.Net.Http;
using System.Reflection;
using System.Threading;

namespace dravofen
{
    /// <summary>
    /// net48 has no generated ApplicationConfiguration; this does what it does for a Forms app.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    /// <summary>
    /// Members of newer frameworks that the forms and the login call, given on net48 so the
    /// callers stay as they are.
    /// </summary>
    internal static class NetFrameworkCompat
    {
        extension(Environment)
        {
            // On .NET Framework the running program is the entry assembly's file.
            public static string ProcessPath => Assembly.GetEntryAssembly()?.Location;
        }

        extension(string text)
        {
            public bool Contains(string value, StringComparison comparisonType) => text.IndexOf(value, comparisonType) >= 0;
        }

        extension(HttpContent content)
        {
            public Task<string> ReadAsStringAsync(CancellationToken cancellationToken) => content.ReadAsStringAsync();
        }
    }
}
