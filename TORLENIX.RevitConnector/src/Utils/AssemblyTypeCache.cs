using System.Reflection;

namespace TORLENIX.RevitConnector.Utils
{
    /// <summary>
    /// Finds types of one assembly by full name and remembers each answer, null included.
    /// </summary>
    public class AssemblyTypeCache
    {
        private readonly Assembly _assembly;
        private readonly Dictionary<string, Type> _types = new();

        private AssemblyTypeCache(Assembly assembly)
        {
            _assembly = assembly;
        }

        public static AssemblyTypeCache Create(Assembly assembly) => new(assembly);

        public Type FindType(string fullName)
        {
            if (!_types.TryGetValue(fullName, out var type))
            {
                type = _assembly.GetType(fullName);
                _types[fullName] = type;
            }

            return type;
        }
    }
}
