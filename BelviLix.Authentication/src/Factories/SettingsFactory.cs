using System.IO;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using BelviLix.Authentication.Interfaces;

namespace BelviLix.Authentication.Factories
{
    /// <summary>
    /// Creates instances of object instances that implement <see cref="ISettings" />
    /// </summary>
    public static class SettingsFactory
    {
        /// <summary>
        /// Creates an instance of object that implements <see cref="ISettings" /> from a JSON file
        /// </summary>
        /// <typeparam name="TSettings"></typeparam>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static TSettings CreateFromFile<TSettings>(string filePath)
            where TSettings : ISettings
        {
            // A missing file gives default(TSettings), which is null for classes. Callers must
            // handle that instead of catching an exception.
            if (!File.Exists(filePath))
            {
                return default(TSettings);
            }

            var conf = new ConfigurationBuilder()
                .SetBasePath(Path.GetDirectoryName(filePath)!)
                .AddJsonFile(Path.GetFileName(filePath))
                .Build();

            // Returns null when the file has no "Settings" section.
            return conf.GetSection("Settings").Get<TSettings>();
        }

        /// <summary>
        /// Creates an instance of object that implements <see cref="ISettings" /> from an embedded
        /// JSON file
        /// </summary>
        /// <typeparam name="TSettings"></typeparam>
        /// <param name="resName"></param>
        /// <returns></returns>
        public static TSettings CreateFromResource<TSettings>(string resName)
            where TSettings : ISettings
        {
            // Looks only in this library's assembly, so the resource name must be fully qualified.
            // An unknown name gives a null stream, which makes AddJsonStream fail.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resName))
            {
                var conf = new ConfigurationBuilder().AddJsonStream(s).Build();
                return conf.GetSection("Settings").Get<TSettings>();
            }
        }
    }
}
