/*
 * Installs a Windows hook on the calling thread and sends each callback through CoreHookProc.
 * CoreHookProc raises HookInvoked, then either passes the message down the hook chain or swallows
 * it. A subscriber can set BlockNextHooks during HookInvoked to swallow the message. When it does,
 * right-button down and up messages go to the current command mode unless IsSWMouseModeSet returns
 * true. Install must run before any callback arrives, and Uninstall releases the handle that
 * Install stored.
 */
using System;
using System.Runtime.InteropServices;
using Teltazo.VPGASubObjectCommands;
using WinHooks;

namespace SolidWorksImporter
{

  public class LocalWindowsHook
  {
    /// <summary>
    /// Read only after HookInvoked has run, and reset to false at the end of every non-negative
    /// call, so it blocks one message and must be set again for the next.
    /// </summary>
    public bool BlockNextHooks;

    public delegate int HookProc(int code, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Held in a field so the delegate passed to SetWindowsHookEx stays referenced and is not
    /// collected while the hook is installed.
    /// </summary>
    protected LocalWindowsHook.HookProc m_filterFunc;
    /// <summary>
    /// Zero until Install stores the handle, which CallNextHookEx and UnhookWindowsHookEx both use.
    /// </summary>
    protected IntPtr m_hhook = IntPtr.Zero;
    protected WinHooks.HookType m_hookType;

    private const int WM_RBUTTONDOWN = 0x0204;
    private const int WM_RBUTTONUP = 0x0205;
         
    public LocalWindowsHook(HookType hook)
    {
      m_hookType = hook;
      m_filterFunc = this.CoreHookProc;
    }

    public LocalWindowsHook(HookType hook, HookProc func)
    {
      m_hookType = hook;
      m_filterFunc = func;
    }

    public int CoreHookProc(int code, IntPtr wParam, IntPtr lParam)
    {
      // now, process the default hook code
      if (code < 0)
      {
        // Negative codes go straight down the chain without raising HookInvoked or touching the
        // blocking state.
        return CallNextHookEx(m_hhook, code, wParam, lParam);
      }
      
      HookEventArgs e = new HookEventArgs();
      e.HookCode = code;
      e.wParam = wParam;
      e.lParam = lParam;

      
      // Subscribers run before BlockNextHooks is read, so a handler can set it to swallow this
      // very message.
      OnHookInvoked(e);
 
      if (!BlockNextHooks)
      {
        return CallNextHookEx(m_hhook, code, wParam, lParam);
      }
      else
      {
        if ((int)wParam == WM_RBUTTONDOWN)
        { 
          // Only the first of consecutive right-button-down messages reaches MouseDownTopLevel; a
          // repeated down clears the flag instead, so the next one is forwarded again.
          if (!s_LastMessageWasMouseDown)
          {
            s_LastMessageWasMouseDown = true;
            if (!SwUtilities.IsSWMouseModeSet())
            {
              Teltazo.VPGATopLevelObjects.Global.CommandModeController.CurrentCommandMode.MouseDownTopLevel(0, 0, false, true, false);
            }
          }
          else
          {
            s_LastMessageWasMouseDown = false;
          }
          GlobalFramework.UICallback.ResetOverrideCursor();
        }
        else
        {
          // Any other message breaks a run of down messages, so the next down is treated as a
          // first one.
          s_LastMessageWasMouseDown = false;
        }
        if ((int)wParam == WM_RBUTTONUP)
        {
          s_LastMessageWasMouseDown = false;
          if (!SwUtilities.IsSWMouseModeSet())
          {
            Teltazo.VPGATopLevelObjects.Global.CommandModeController.CurrentCommandMode.MouseUpTopLevel(0, 0, false, true, false);
          }
        }
      }

      BlockNextHooks = false;
      // Returns -1 without calling CallNextHookEx, so later hooks in the chain do not see this
      // message.
      return -1;
    }

    public void Install()
    {
      // Hooks only the current thread and passes no module handle.
      m_hhook = SetWindowsHookEx(
        m_hookType, m_filterFunc, IntPtr.Zero, GetCurrentThreadId());
    }

    public void Uninstall()
    {
      UnhookWindowsHookEx(m_hhook);
    }

    // allow anyone to register for this event
    public delegate void HookEventHandler(object sender, HookEventArgs e);
    public event LocalWindowsHook.HookEventHandler HookInvoked;

    protected void OnHookInvoked(HookEventArgs e)
    {
      if (HookInvoked != null)
        HookInvoked(this, e);
    }

    #region P/Invoke

    [DllImport("user32.dll")]
    protected static extern IntPtr SetWindowsHookEx(
      HookType code, HookProc func, IntPtr hInstance, int threadID);
    
    [DllImport("user32.dll")]
    protected static extern int UnhookWindowsHookEx(IntPtr hhook);
    
    [DllImport("user32.dll")]
    protected static extern int CallNextHookEx(
      IntPtr hhook, int code, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll")]
    protected static extern int GetCurrentThreadId();

    /// <summary>
    /// Static, so the down-tracking state is shared by every hook instance.
    /// </summary>
    static bool s_LastMessageWasMouseDown = false;
    #endregion
  }
}
