/*
 * Opens a USB drawer through MSPOS_USB.dll. Each Open gets a handle for the configured drawer
 * number, reads its status, sends the open command only for one status value, and releases the
 * handle. InitializeGeneric must run before Open. Status failures are only traced, never thrown,
 * so callers still see success.
 */
using QUAVONIX.Shell.CashDrawer.Interfaces;
using QUAVONIX.Shell.CashDrawer.Models;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace QUAVONIX.Shell.CashDrawer.Services
{
    public class UsbCashDrawer : ICashDrawerGeneric
    {
        IntPtr _drawerHandler;
        
        public string DeviceName { get; private set; }

        CashDrawerDescription CashDrawerDescription { get; set; }

        public void Initialize(string deviceName)
        {
            DeviceName = deviceName;
            _drawerHandler = IntPtr.Zero;
        }

        public void SetPort(string port)
        {
            
        }

        public void InitializeGeneric(CashDrawerDescription cashDrawerDescription)
        {
            CashDrawerDescription = cashDrawerDescription;
        }
   
        private void OpenDevice()
        {
            // UsbDeviceId is truncated to a byte, so 300 becomes 44. A zero handle means no drawer
            // was found.
            _drawerHandler = UsbCashDrawerPInvoke.GetDrawerHandle((byte) CashDrawerDescription.UsbDeviceId);
        }

        public string GetPrinterPort(string printerName)
        {
            return string.Empty;
        }
        private void CloseDevice()
        {
            if (IntPtr.Zero == _drawerHandler)
            {
                return;
            }

            // The handle belongs to the driver, which frees it on release.
            UsbCashDrawerPInvoke.ReleaseDrawerHandle(_drawerHandler);
            _drawerHandler = IntPtr.Zero;
        }
        
        public void Open()
        {
            OpenDevice();
            
            if(IntPtr.Zero!= _drawerHandler)
            {
                int status = UsbCashDrawerPInvoke.GetDrawerStatus(_drawerHandler);
                // Only status 1 leads to OpenDrawer, whose result of zero or less is traced.
                // Status 2 ends quietly, and any other value is traced.
                if (status == 1)
                {
                    status = UsbCashDrawerPInvoke.OpenDrawer(_drawerHandler);
                    if (status <= 0)
                    {
                        Trace.WriteLine("UsbCashDrawer.OpenDrawer - Can not find cash drawer");
                    }
                }else if (status != 2)
                {
                    Trace.WriteLine("UsbCashDrawer.GetDrawerStatus - Can not find cash drawer");
                }
            }
            else
            {
                Trace.WriteLine("UsbCashDrawer.GetDrawerHandle - Can not find cash drawer");
            }
            // Runs on every path; with a zero handle it returns at once. Otherwise it resets the
            // field so no stale handle is kept.
            CloseDevice();
        }
        
    }
    /// <summary>
    /// Bindings into MSPOS_USB.dll. The DLL is loaded at the first call, which throws
    /// DllNotFoundException if it cannot be found.
    /// </summary>
    public static class UsbCashDrawerPInvoke
    {
        [DllImport(@"MSPOS_USB.dll", EntryPoint = "GetDrawerHandle", SetLastError = true)]
        public static extern IntPtr GetDrawerHandle(byte drawer_number);
        [DllImport(@"MSPOS_USB.dll", EntryPoint = "GetDrawerStatus", SetLastError = true)]
        public static extern int GetDrawerStatus(IntPtr device_handle);
        [DllImport(@"MSPOS_USB.dll", EntryPoint = "OpenDrawer", SetLastError = true)]
        public static extern int OpenDrawer(IntPtr device_handle);
        [DllImport(@"MSPOS_USB.dll", EntryPoint = "ReleaseDrawerHandle", SetLastError = true)]
        public static extern int ReleaseDrawerHandle(IntPtr device_handle);
    }
}
