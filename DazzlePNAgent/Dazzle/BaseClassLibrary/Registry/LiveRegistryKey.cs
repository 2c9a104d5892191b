using Microsoft.Win32;

namespace Dazzle.BaseClassLibrary.Registry
{
    /// <summary>
    /// A registry key as providers see it.
    /// </summary>
    public interface IRegistryKey
    {
        /// <summary>The full name, such as HKEY_CURRENT_USER\Software\...\store.</summary>
        string Name { get; }

        /// <summary>The value, or the default when it is missing.</summary>
        object GetValue(string name, object defaultValue);

        void SetValue(string name, object value);
    }

    /// <summary>
    /// IRegistryKey over a Microsoft.Win32.RegistryKey. The name is kept, so it can be read once
    /// the key is closed.
    /// </summary>
    public class LiveRegistryKey : IRegistryKey
    {
        private readonly RegistryKey key;

        private LiveRegistryKey(RegistryKey key)
        {
            this.key = key;
            Name = key.Name;
        }

        /// <summary>Null for a null key.</summary>
        public static IRegistryKey Wrap(RegistryKey key)
        {
            return key == null ? null : new LiveRegistryKey(key);
        }

        public string Name { get; }

        public object GetValue(string name, object defaultValue)
        {
            return key.GetValue(name, defaultValue);
        }

        public void SetValue(string name, object value)
        {
            key.SetValue(name, value);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
