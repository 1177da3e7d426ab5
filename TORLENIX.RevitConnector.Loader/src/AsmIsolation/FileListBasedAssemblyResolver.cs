/*
 * Loads assemblies into its own load context, but only from the fixed list of files given at
 * construction. The isolator calls TryLoad with a requested name. TryLoad hands the name to the
 * load context, which calls the Load override, and Load maps the name to a listed file through
 * FindAssemblyFile. References of assemblies loaded here also come back through Load, so a set of
 * DLLs from the list stays together in this context while anything unlisted falls back to the
 * default context.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Loader;

namespace TORLENIX.RevitConnector.AsmIsolation
{
    public class FileListBasedAssemblyResolver : AssemblyResolverBase
    {
        /// <summary>
        /// Keeps list order, which decides which of several same-named files FindAssemblyFile
        /// picks.
        /// </summary>
        private List<AssemblyFile> files = [];
        /// <summary>
        /// Exact full-name index; for duplicate full names the last file wins here, while the list
        /// keeps all of them.
        /// </summary>
        private Dictionary<string, AssemblyFile> filesByFullName = [];
        /// <summary>
        /// Lower-cased simple names, used only to reject unknown names before scanning the list.
        /// </summary>
        private HashSet<string> filesBySimpleNameLwr = [];

        public FileListBasedAssemblyResolver(IEnumerable<AssemblyFile> asmFiles, string? name) : base(name)
        {
            using( TraceFunc(MethodInfo.GetCurrentMethod()) )
            {
                files = new List<AssemblyFile>();
                filesByFullName = new Dictionary<string, AssemblyFile>();
                filesBySimpleNameLwr = new HashSet<string>();
                InitData(asmFiles);
            }
        }

        public override Assembly? TryLoad(string? assemblyName)
        {
            using( TraceFunc(MethodInfo.GetCurrentMethod()) )
            {
                if( string.IsNullOrEmpty(assemblyName) )
                {
                    Trace("assemblyName is null");
                    return null;
                }

                Trace("Assembly: (" + assemblyName + ")");

                AssemblyName? asmName = null;
                try
                {
                    // AssemblyName parsing throws on a malformed display name; that becomes a null
                    // result instead of an exception inside the resolve handler.
                    asmName = new AssemblyName(assemblyName);
                }
                catch( Exception ex )
                {
                    Trace("Exception: " + ex.ToString());
                    asmName = null;
                }
                if( asmName == null )
                {
                    Trace("Cannot get assembly name");
                    return null;
                }

                Trace("Loading assembly: (" + asmName.FullName + ")");

                // The load context returns an assembly already loaded here under this name,
                // otherwise it calls the Load override below; a name Load cannot place goes on to
                // the runtime's default resolution.
                Assembly? asm = LoadFromAssemblyName(asmName);
                Trace($"Assembly loaded: ({asm != null})");
                return asm;
            }
        }

        /// <summary>
        /// Called by the runtime for every name this context must resolve, including references of
        /// assemblies it already loaded; returning null lets the runtime look in the default
        /// context instead.
        /// </summary>
        protected override Assembly? Load(AssemblyName? assemblyName)
        {
            using( TraceFunc(MethodInfo.GetCurrentMethod()) )
            {
                if( assemblyName == null )
                {
                    Trace("assemblyName is null");
                    return null;
                }

                Trace("Searching assembly (" + assemblyName.FullName + ")");

                AssemblyFile? asmFile = FindAssemblyFile(assemblyName);
                if( asmFile == null )
                {
                    Trace("Assembly not found");
                    return null;
                }

                Trace("Assembly found: (" + asmFile.File + "), loading...");

                // Loads from the listed path into this context, so the same file also loaded in
                // another context would be a separate copy with separate types.
                Assembly? asm = LoadFromAssemblyPath(asmFile.File);
                Trace($"Assembly loaded: ({asm != null})");
                if( asm != null )
                {
                    OnAssemblyLoaded(asm);
                }
                return asm;
            }
        }

        private void InitData(IEnumerable<AssemblyFile>? asmFiles)
        {
            using( TraceFunc(MethodInfo.GetCurrentMethod()) )
            {
                if( files == null )
                {
                    Trace("files is null");
                    throw new ArgumentException("files is null");
                }
                files.Clear();
                filesByFullName.Clear();
                filesBySimpleNameLwr.Clear();
                // A null entry aborts construction, while entries with an empty full or simple
                // name are skipped and can never be resolved.
                foreach( AssemblyFile file in asmFiles! )
                {
                    if( file == null )
                    {
                        Trace("Null object in asmFiles");
                        throw new ArgumentException("Null object in asmFiles");
                    }
                    string fullName = file.FullName;
                    if( string.IsNullOrEmpty(fullName) )
                        continue;
                    // Lower-casing here pairs with the ToLower in FindAssemblyFile so the fast
                    // check ignores case.
                    string? simpleNameLwr = file.SimpleName?.ToLower();
                    if( string.IsNullOrEmpty(simpleNameLwr) )
                        continue;
                    files.Add(file);
                    filesByFullName[fullName] = file;
                    filesBySimpleNameLwr.Add(simpleNameLwr);
                }
                Trace("Complete");
            }
        }

        virtual protected AssemblyFile? FindAssemblyFile(AssemblyName? asmName)
        {
            using( TraceFunc(MethodInfo.GetCurrentMethod()) )
            {
                if( asmName == null )
                {
                    Trace("asmName is null");
                    throw new ArgumentException("asmName is null");
                }

                string? asmFullName = asmName.FullName;
                if( string.IsNullOrEmpty(asmFullName) )
                {
                    Trace("asmFullName is null or empty");
                    return null;
                }

                Trace("Assembly: (" + asmFullName + ")");

                AssemblyFile? file = null;
                // An exact full-name match wins, covering version, culture and public key token;
                // properties are compared only when it fails.
                if( filesByFullName.TryGetValue(asmFullName, out file) && file != null )
                {
                    Trace("Assembly found by full name");
                }
                else
                {
                    string? asmSimpleName = asmName.Name;
                    Version? asmVer = asmName.Version ?? new Version(0, 0, 0, 0);
                    string asmCulture = asmName.CultureName ?? "";

                    if( string.IsNullOrEmpty(asmSimpleName) )
                    {
                        Trace("Simple name is not available");
                    }
                    else
                    {
                        Trace($"SimpleName: ({asmSimpleName}), Version: ({asmVer.ToString()}), Culture: ({asmCulture})");

                        if( !filesBySimpleNameLwr.Contains(asmSimpleName.ToLower()) )
                        {
                            Trace("Simple name is not known");
                        }
                        else
                        {
                            foreach( AssemblyFile af in files )
                            {
                                if( af == null )
                                    continue;

                                if( string.Compare(af.SimpleName, asmSimpleName, StringComparison.OrdinalIgnoreCase) != 0 )
                                    continue;
                                if( asmVer.CompareTo(af.Version) > 0 )
                                    continue;
                                if( string.Compare(af.CultureName, asmCulture, StringComparison.OrdinalIgnoreCase) != 0 )
                                    continue;

                                file = af;
                                Trace("Assembly found by properties");
                                break;
                            }
                        }
                    }
                }

                if( file == null )
                {
                    Trace("Assembly not found");
                    return null;
                }

                Trace($"Assembly: ({file.FullName}) / ({file.File})");
                return file;
            }
        }
    }
}
