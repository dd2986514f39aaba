// Stand-in for the taskbar part of the Windows API Code Pack (Microsoft.WindowsAPICodePack.Taskbar),
// which no package registry serves and whose taskbar exists on Windows only. It holds just what the
// setup's wizard form calls, and writes each call as one line to standard error.
using System;

namespace Microsoft.WindowsAPICodePack.Taskbar
{
    /// <summary>
    /// The taskbar button's progress states, with their Windows values (TBPFLAG).
    /// </summary>
    public enum TaskbarProgressBarStatus
    {
        NoProgress = 0,
        Indeterminate = 0x1,
        Normal = 0x2,
        Error = 0x4,
        Paused = 0x8
    }

    /// <summary>
    /// The taskbar list interface, with the members the setup calls.
    /// </summary>
    public interface ITaskbarList4
    {
        void HrInit();

        void SetProgressValue(IntPtr hwnd, ulong ullCompleted, ulong ullTotal);

        void SetProgressState(IntPtr hwnd, TaskbarProgressBarStatus tbpFlags);
    }

    /// <summary>
    /// The taskbar list: here it reports each call on standard error.
    /// </summary>
    public class CTaskbarList : ITaskbarList4
    {
        public void HrInit()
        {
            Console.Error.WriteLine("Taskbar: HrInit");
        }

        public void SetProgressValue(IntPtr hwnd, ulong ullCompleted, ulong ullTotal)
        {
            Console.Error.WriteLine("Taskbar: SetProgressValue {0}/{1}", ullCompleted, ullTotal);
        }

        public void SetProgressState(IntPtr hwnd, TaskbarProgressBarStatus tbpFlags)
        {
            Console.Error.WriteLine("Taskbar: SetProgressState {0}", tbpFlags);
        }
    }
}
