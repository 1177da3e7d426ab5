using System;
using System.Reflection;

namespace TORLENIX.RevitConnector.AsmIsolation
{
    public class AssemblyFile
    {
        private string file;
        private AssemblyName asmName;

        /// <summary>
        /// Shared default for names without a version, matching the default FindAssemblyFile uses
        /// for requests.
        /// </summary>
        static readonly Version versionZero = new Version(0, 0, 0, 0);

        public AssemblyFile(string file, AssemblyName asmName)
        {
            if( string.IsNullOrEmpty(file) )
                throw new ArgumentException("file is null or empty");
            if( asmName == null )
                throw new ArgumentException("asmName is null");

            this.file = file;
            this.asmName = asmName;
        }

        public string File
        {
            get => file;
        }

        public AssemblyName AssemblyName
        {
            get => asmName;
        }

        public string FullName
        {
            get => asmName.FullName ?? "";
        }

        public string SimpleName
        {
            get => asmName.Name ?? "";
        }

        public Version Version
        {
            get => asmName.Version ?? versionZero;
        }

        public string CultureName
        {
            get => asmName.CultureName ?? "";
        }

        /// <summary>
        /// Reads only the file's assembly metadata; any read failure, such as a native or corrupt
        /// DLL, yields null so callers can filter it out, but an empty path throws.
        /// </summary>
        public static AssemblyFile? FromFile(string? file)
        {
            if( string.IsNullOrEmpty(file) )
                throw new ArgumentException("file is null or empty");

            AssemblyName? asmName = null;
            try
            {
                asmName = AssemblyName.GetAssemblyName(file);
            }
            catch( Exception )
            {
                asmName = null;
            }
            if( asmName == null )
                return null;
            return new AssemblyFile(file, asmName);
        }
    }
}
