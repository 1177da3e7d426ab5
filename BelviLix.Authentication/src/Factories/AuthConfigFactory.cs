using System.IO;
using Microsoft.Extensions.Configuration;
using BelviLix.Authentication.Interfaces;

namespace BelviLix.Authentication.Factories
{
    /// <summary>
    /// Creates instances of object instances that implement <see cref="IAuthConfig" />
    /// </summary>
    public static class AuthConfigFactory
    {
        /// <summary>
        /// Creates an instance of object that implements <see cref="IAuthConfig" /> from a JSON file
        /// </summary>
        /// <typeparam name="TConfig"></typeparam>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static TConfig CreateFromFile<TConfig>(string filePath)
            where TConfig : IAuthConfig
        {
            // A missing file throws here, because AddJsonFile is not optional. The result may be
            // null if there is no "AuthConfig" section.
            var conf = new ConfigurationBuilder()
                .SetBasePath(Path.GetDirectoryName(filePath)!)
                .AddJsonFile(Path.GetFileName(filePath))
                .Build();

            // Binding creates the instance by reflection, so TConfig must be a concrete type with
            // a parameterless constructor.
            return conf.GetSection("AuthConfig").Get<TConfig>();
        }
    }
}
