/*
 * Writes 32-bit values into the global driver profile through NVAPI functions looked up by id at
 * run time. SetGlobal initializes the library, opens a session, loads the stored settings and gets
 * the base profile, then writes each key and value and saves. The session is passed to a final
 * call in a finally block even when a step fails.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NVSlim
{
  // writes settings to the global driver profile through NVAPI
  internal static class Drs
  {
    [DllImport("nvapi64.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr nvapi_QueryInterface(uint id);

    /// <summary>
    /// Turns the pointer that nvapi_QueryInterface returns into a delegate of type T; a zero
    /// pointer becomes an exception naming the id.
    /// </summary>
    private static T Fn<T>(uint id) where T : class
    {
      IntPtr p = nvapi_QueryInterface(id);
      if (p == IntPtr.Zero) throw new Exception("NVAPI function 0x" + id.ToString("X8") + " not available");
      return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
    }

    private static void Ok(int status, string what)
    {
      // Any status other than zero becomes an exception naming the step, which ends SetGlobal.
      if (status != 0) throw new Exception(what + " failed (NVAPI status " + status + ")");
    }

    // hand-built NVDRS_SETTING structure
    public static void SetGlobal(Dictionary<uint, uint> values)
    {
      Ok(Fn<NoArgs>(0x0150E828u)(), "NvAPI_Initialize");
      IntPtr session;
      Ok(Fn<OutHandle>(0x0694D52Eu)(out session), "DRS_CreateSession");
      try
      {
        Ok(Fn<OneHandle>(0x375DBD6Bu)(session), "DRS_LoadSettings");
        IntPtr profile;
        Ok(Fn<HandleOut>(0xDA8466A0u)(session, out profile), "DRS_GetBaseProfile");

        // One buffer is reused for all settings and is freed even if a write throws.
        IntPtr setting = Marshal.AllocHGlobal(12320);
        try
        {
          foreach (KeyValuePair<uint, uint> kv in values)
          {
            // Cleared before every setting, so no bytes from the previous key remain.
            Marshal.Copy(new byte[12320], 0, setting, 12320);
            Marshal.WriteInt32(setting, 0, 77856);
            Marshal.WriteInt32(setting, 4100, (int)kv.Key);
            Marshal.WriteInt32(setting, 4104, 0);
            Marshal.WriteInt32(setting, 8220, (int)kv.Value);
            // A failure stops the loop, and nothing is saved, because the save comes after the
            // loop.
            Ok(Fn<SetSetting>(0x577DD202u)(session, profile, setting), "DRS_SetSetting 0x" + kv.Key.ToString("X8"));
            Log.Write("  global profile: 0x" + kv.Key.ToString("X8") + " = " + kv.Value);
          }
        }
        finally { Marshal.FreeHGlobal(setting); }

        Ok(Fn<OneHandle>(0xFCBC7E14u)(session), "DRS_SaveSettings");
      }
      finally
      {
        Fn<OneHandle>(0xDAD9CFF8u)(session);
      }
    }

    /// <summary>
    /// Cdecl signatures for the calls above; each returns the NVAPI status that Ok checks.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NoArgs();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int OutHandle(out IntPtr h);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int OneHandle(IntPtr h);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int HandleOut(IntPtr h, out IntPtr p);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SetSetting(IntPtr session, IntPtr profile, IntPtr setting);
  }
}
