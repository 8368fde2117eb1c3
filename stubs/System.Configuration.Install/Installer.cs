// Stand-in for System.Configuration.Install, which is .NET Framework only (no package serves it on
// .NET 10). Installers only hold their settings here; nothing installs anything.
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace System.Configuration.Install
{
    public class Installer : Component
    {
        public InstallerCollection Installers { get; } = new InstallerCollection();
    }

    public class InstallerCollection : Collection<Installer>
    {
        public void AddRange(Installer[] value)
        {
            foreach (var installer in value)
            {
                Add(installer);
            }
        }
    }
}
