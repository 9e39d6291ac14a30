/*
 * Sets display contrast on a Windows CE device. The constructor registers this object as the
 * shared BacklightCtrl instance, switches it on, and syncs the registry without forcing a write.
 * ApplyNewValue sends the current Contrast to the display driver through an ExtEscape call on the
 * desktop device context. safeRegistry stores the same value under the keyboard control panel key.
 * Both paths invert the value for two module types, so they have to change together.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;

using etray_core;

namespace etray_smartdevice
{
    class BacklightCtrlSmartDevice : BacklightCtrl
    {
        const int CONTRASTCOMMAND = 0x1805;

        enum ContrastCommand : byte
        {
            ContrastGet = 0x00,
            ContrastSet,
            ContrastInc,
            ContrastDec,
            ContrastDefault,
            ContrastMax
        }

        [DllImport("coredll.dll")]
        static extern int ExtEscape(
            IntPtr hdc,
            uint nEscape,
            uint cbInput,
            byte[] lpszInData,
            int cbOutput,
            IntPtr lpszOutData);

		[DllImport("coredll.dll", SetLastError = true)]
		static extern IntPtr GetDC(IntPtr hwnd);

		[DllImport("coredll.dll", SetLastError = true)]
		static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

        public BacklightCtrlSmartDevice()   
        {
            BacklightCtrl.setInstance(this);
            on(true);
            safeRegistry(false);
        }

        protected override void ApplyNewValue()
        {
            IntPtr hdc;
            // Byte 0 holds 1, which equals the ContrastSet value in the enum above. Bytes 4 and 5
            // receive the contrast value.
            byte[] inBuffer = new byte[8] { 1, 0, 0, 0, 0, 0, 0, 0 };

            /* desktop context */
            hdc = GetDC(IntPtr.Zero);

            int cval = Contrast;
            if (SettingsSingleton.getInstance().PicoComModuleType == Settings.PicoComType.ThermometerSpecial || SettingsSingleton.getInstance().PicoComModuleType == Settings.PicoComType.AW121114Special)
            {
                // For the two special module types, the scale is inverted before sending. For
                // example, a Contrast of 1000 is sent as 3095.
                cval = 4095 - cval;
            }

            // Bytes 4 and 5 hold the value low byte first. For example, 3095 = 0x0C17 gives
            // inBuffer[4] = 0x17 and inBuffer[5] = 0x0C. Only 16 bits are carried.
            inBuffer[4] = (byte)(cval);
            inBuffer[5] = (byte)(cval >> 8);
            

            ExtEscape(hdc, CONTRASTCOMMAND, 8, inBuffer, 0, System.IntPtr.Zero);
            ReleaseDC(IntPtr.Zero, hdc);

            TraceMonitor.Debug(string.Format("BacklightCtrl.ApplyNewValue({0})", Contrast));
        }

        /// <summary>
        /// Writes the registry value only when it differs from the adjusted Contrast, or when force
        /// is true. The constructor passes false. Nothing happens when the key cannot be opened.
        /// </summary>
        public override void safeRegistry(bool force)
        {
            using (RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("ControlPanel\\Keybd", true))
            {
                if (rk != null)
                {
                    int c = Contrast;
                    if (SettingsSingleton.getInstance().PicoComModuleType == Settings.PicoComType.ThermometerSpecial || SettingsSingleton.getInstance().PicoComModuleType == Settings.PicoComType.AW121114Special)
                    {
                        c = 4095 - c;
                    }

                    // Unboxing to int throws if the Contrast value is absent or is not stored as
                    // an integer.
                    int value = (int)rk.GetValue("Contrast");
                    if ((value != c) || force)
                    {
                        value = c;

                        rk.SetValue("Contrast", value);

                        value = (int)rk.GetValue("Contrast");
                        rk.Flush();
                    }
                }
            }
        }
    }
}
