using System.Windows.Forms;

namespace draraLix.Welding.Setup.BootstrapperApplication
{
    /// <summary>
    /// What the wizard's pages call on the wizard that shows them.
    /// </summary>
    public interface IInstallWizard
    {
        WeldingBootstrapperApplication BootstrapperApplication { get; }

        IWin32Window MessageBoxOwner { get; }

        string Caption { get; }

        void NextPage();

        void PreviousPage();

        void Close();
    }
}
