using Dazzle.Install;

namespace Dazzle
{
    /// <summary>
    /// The services of the application that providers reach.
    /// </summary>
    public static class Env
    {
        public static Installer Installer { get; } = new Installer();
    }
}
