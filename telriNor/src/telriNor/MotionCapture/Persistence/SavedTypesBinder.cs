using System;
using System.Runtime.Serialization;

namespace telriNor.MotionCapture.Persistence
{
    /// <summary>
    /// Lets the binary formatter make only the types that projects, scenes and actors are saved
    /// with: the program's own and XNA's, and the framework's plain values, arrays and generic
    /// collections of them. A file that names any other type is refused before it is made.
    /// </summary>
    internal sealed class SavedTypesBinder : SerializationBinder
    {
        private static readonly string[] OwnAssemblies = { "telriNor", "Microsoft.Xna.Framework", "calnoTro", "cytaRia", "velveMex" };

        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type = Type.GetType(typeName + ", " + assemblyName);
            if (type == null || !IsSavedType(type))
            {
                throw new SerializationException("The file holds a type that is not saved by this program: " + typeName);
            }
            return type;
        }

        private static bool IsSavedType(Type type)
        {
            if (type.IsArray)
            {
                return IsSavedType(type.GetElementType());
            }
            if (type.IsGenericType && !Array.TrueForAll(type.GetGenericArguments(), IsSavedType))
            {
                return false;
            }
            if (Array.IndexOf(OwnAssemblies, type.Assembly.GetName().Name) >= 0)
            {
                return true;
            }
            if (type.Assembly != typeof(object).Assembly)
            {
                return false;
            }
            if (type.IsGenericType)
            {
                return type.Namespace == "System.Collections.Generic";
            }
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(Guid);
        }
    }
}
