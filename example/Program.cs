/*
 * Runs the APDDM wrapper end to end from the command line. It opens the queue named by the first
 * argument with the system default settings and applies each NAME=VALUE argument through SetData.
 * For every served setting it prints the allowed values and their names, then the current value
 * and its name. It fetches the DEVMODE in two calls and closes. One APDDM instance holds the
 * handle from OpenW to Close, and Check turns each returned code into a printed line and a success
 * flag.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace com.mivolix.pos.driver.example
{
    /// <summary>Opens a print queue, sets NAME=VALUE pairs, prints its settings and its DEVMODE, and closes.</summary>
    public static class Program
    {
        /// <summary>Tails of the APD_DM_* settings that the driver serves.</summary>
        private static readonly string[] Settings = { "PAPERSAVE", "INPUT_UNIT", "FEED_AFTER_CUT", "REPLACEFONT", "ROTATE180" };

        /// <summary>Prints the call and its code in hex when it did not succeed.</summary>
        private static bool Check(string strCall, uint ret)
        {
            // Any code other than ERROR_SUCCESS counts as failure; a code of 87, for example,
            // prints as 0x57.
            if (ret != APDDM.ERROR_SUCCESS)
            {
                Console.WriteLine(strCall + ": 0x" + ret.ToString("X"));
            }
            return ret == APDDM.ERROR_SUCCESS;
        }

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: dotnet run --project example -- QUEUE [NAME=VALUE ...]");
                return 1;
            }
            APDDM apddm = new APDDM();
            // A failed open returns at once, so no other call is made on a handle that never
            // opened.
            if (!Check("OpenW", apddm.OpenW(args[0], APDDM.APD_OPEN_SYSTEM_DEFAULT, IntPtr.Zero)))
            {
                return 1;
            }

            // One four-byte buffer is reused for every pair, because SetData takes its value
            // through a pointer; it is freed once, after the loop.
            IntPtr npParam = Marshal.AllocHGlobal(4);
            for (int i = 1; i < args.Length; i++)
            {
                // An argument with no '=' or with more than one gives a length other than 2 and is
                // rejected below, so "PAPERSAVE=3" passes but "PAPERSAVE=3=4" does not.
                string[] pair = args[i].Split('=');
                // GetField matches public fields case-sensitively, so "rotate180" finds nothing
                // and field is null.
                FieldInfo field = typeof(APDDM).GetField("APD_DM_" + pair[0]);
                uint un32Value;
                // Negative or non-numeric values fail TryParse, and a rejected argument is
                // reported and skipped instead of ending the run.
                if (pair.Length != 2 || field == null || !uint.TryParse(pair[1], out un32Value))
                {
                    Console.WriteLine("not NAME=VALUE: " + args[i]);
                    continue;
                }
                // The cast keeps the bit pattern, so a value above int.MaxValue is still written
                // as its four bytes.
                Marshal.WriteInt32(npParam, (int)un32Value);
                // Convert.ToUInt32 accepts the constant whatever integer type the field has; a
                // failure is only printed, and later pairs still run.
                Check("SetData " + args[i], apddm.SetData(Convert.ToUInt32(field.GetValue(null)), npParam, 4));
            }
            Marshal.FreeHGlobal(npParam);

            foreach (string strName in Settings)
            {
                uint un32Command = Convert.ToUInt32(typeof(APDDM).GetField("APD_DM_" + strName).GetValue(null));
                Console.WriteLine("APD_DM_" + strName);
                IntPtr npValues, npNames, npData;
                uint un32Size, un32Count, un32NameSize, un32NameCount;
                if (Check("GetRange " + strName, apddm.GetRange(un32Command, out npValues, out un32Size, out un32Count)))
                {
                    // The names are optional: if this call fails, the values print without names.
                    // Each name sits in a fixed slot of un32NameSize bytes, so entry i starts at
                    // npNames + i * un32NameSize.
                    bool names = Check("GetRange GET_ENUM_STRING_COMMAND_ID " + strName,
                        apddm.GetRange(APDDM.GET_ENUM_STRING_COMMAND_ID(un32Command), out npNames, out un32NameSize, out un32NameCount));
                    for (int i = 0; i < un32Count; i++)
                    {
                        // Values are read as a packed array of 32-bit integers, at byte offset i *
                        // 4.
                        Console.WriteLine("  allowed " + (uint)Marshal.ReadInt32(npValues, i * 4)
                            + (names ? " " + Marshal.PtrToStringUni(npNames + i * (int)un32NameSize) : ""));
                    }
                }
                if (Check("GetData " + strName, apddm.GetData(un32Command, out npData, out un32Size)))
                {
                    // The value must be read before the next GetData, which reuses npData for the
                    // name string.
                    uint un32Value = (uint)Marshal.ReadInt32(npData);
                    bool name = Check("GetData GET_STRING_COMMAND_ID " + strName,
                        apddm.GetData(APDDM.GET_STRING_COMMAND_ID(un32Command, un32Value), out npData, out un32Size));
                    Console.WriteLine("  current " + un32Value + (name ? " " + Marshal.PtrToStringUni(npData) : ""));
                }
            }

            uint un32DMSize;
            // A null buffer asks only for the size; the second call fills a buffer of that size.
            if (Check("GetDevmodeW", apddm.GetDevmodeW(IntPtr.Zero, out un32DMSize)))
            {
                Console.WriteLine("DEVMODE size " + un32DMSize);
                IntPtr npDM = Marshal.AllocHGlobal((int)un32DMSize);
                if (Check("GetDevmodeW", apddm.GetDevmodeW(npDM, out un32DMSize)))
                {
                    // The DEVMODE starts with the device name as a wide string, so it is read from
                    // the start of the buffer.
                    Console.WriteLine("DEVMODE device name " + Marshal.PtrToStringUni(npDM));
                }
                Marshal.FreeHGlobal(npDM);
            }

            Check("Close", apddm.Close());
            // Returns 0 once the queue has opened, even if later calls failed; those failures are
            // only printed.
            return 0;
        }
    }
}
