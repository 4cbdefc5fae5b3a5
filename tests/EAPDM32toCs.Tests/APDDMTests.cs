/*
 * Exercises APDDM through the calls a point-of-sale program makes: opening a queue in each mode,
 * listing allowed values and their names, reading and writing four-byte settings, fetching the
 * DEVMODE and closing. Most tests open an instance through Open, copy settings in and out of
 * unmanaged memory with GetValue and SetValue, and close it, and each uses its own queue name. The
 * SetData test reopens its queue to check which value was kept. The last test loads a second copy
 * of the assembly whose native imports cannot resolve, and checks the code every method returns
 * then.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using com.mivolix.pos.driver;
using Xunit;

namespace EAPDM32toCs.Tests
{
    /// <summary>APDDM as a point-of-sale program uses it, against the stand-in in stubs/EAPDM32.</summary>
    public class APDDMTests
    {
        /// <summary>
        /// Fails the test unless OpenW succeeds, so the asserts that follow always start from an
        /// open handle.
        /// </summary>
        private static APDDM Open(string strDevName, uint un32Type)
        {
            APDDM apddm = new APDDM();
            Assert.Equal(APDDM.ERROR_SUCCESS, apddm.OpenW(strDevName, un32Type, IntPtr.Zero));
            return apddm;
        }

        /// <summary>
        /// Asserts a four-byte result before reading it, so a setting returned with any other size
        /// fails here instead of being misread.
        /// </summary>
        private static uint GetValue(APDDM apddm, uint un32Command)
        {
            Assert.Equal(APDDM.ERROR_SUCCESS, apddm.GetData(un32Command, out IntPtr npParam, out uint un32Size));
            Assert.Equal(4u, un32Size);
            return (uint)Marshal.ReadInt32(npParam);
        }

        /// <summary>
        /// The buffer is always four bytes, but un32Size is passed on as given, so a test can claim
        /// a shorter size without any read past the buffer. The finally block frees the buffer even
        /// if SetData throws.
        /// </summary>
        private static uint SetValue(APDDM apddm, uint un32Command, uint un32Value, uint un32Size = 4)
        {
            IntPtr npParam = Marshal.AllocHGlobal(4);
            try
            {
                Marshal.WriteInt32(npParam, (int)un32Value);
                return apddm.SetData(un32Command, npParam, un32Size);
            }
            finally
            {
                Marshal.FreeHGlobal(npParam);
            }
        }

        [Fact]
        public void OpenW_OpensInEachModeAndRefusesBadParameters()
        {
            foreach (uint un32Type in new[] { APDDM.APD_OPEN_SYSTEM_DEFAULT, APDDM.APD_OPEN_FACTORY_DEFAULT, APDDM.APD_OPEN_INPUT_DM })
                Assert.Equal(APDDM.ERROR_SUCCESS, Open("open", un32Type).Close());

            APDDM apddm = new APDDM();
            Assert.Equal(APDDM.ERROR_INVALID_PARAMETER, apddm.OpenW(null, APDDM.APD_OPEN_SYSTEM_DEFAULT, IntPtr.Zero));
            Assert.Equal(APDDM.ERROR_INVALID_PARAMETER, apddm.OpenW("", APDDM.APD_OPEN_SYSTEM_DEFAULT, IntPtr.Zero));
            // Type 0 and the value one above APD_OPEN_INPUT_DM are both refused, which pins the
            // accepted open types at both ends.
            Assert.Equal(APDDM.ERROR_INVALID_PARAMETER, apddm.OpenW("open", 0, IntPtr.Zero));
            Assert.Equal(APDDM.ERROR_INVALID_PARAMETER, apddm.OpenW("open", APDDM.APD_OPEN_INPUT_DM + 1, IntPtr.Zero));
        }

        [Fact]
        public void GetRange_ListsTheAllowedValuesAndTheirNames()
        {
            APDDM apddm = Open("range", APDDM.APD_OPEN_FACTORY_DEFAULT);

            // Values come back as a packed array of 32-bit integers, so entry i is read at byte
            // offset i * 4.
            Assert.Equal(APDDM.ERROR_SUCCESS, apddm.GetRange(APDDM.APD_DM_ROTATE180, out IntPtr npParam, out uint un32Size, out uint un32Count));
            Assert.Equal(4u, un32Size);
            Assert.Equal(new[] { 0, 90, 180, 270 }, Enumerable.Range(0, (int)un32Count).Select(i => Marshal.ReadInt32(npParam, i * 4)));

            // Names come back in fixed slots of un32Size bytes each, stepped through with the same
            // stride the example program uses.
            Assert.Equal(APDDM.ERROR_SUCCESS, apddm.GetRange(APDDM.GET_ENUM_STRING_COMMAND_ID(APDDM.APD_DM_PAPERSAVE), out npParam, out un32Size, out un32Count));
            Assert.Equal(new[] { "None", "Top", "Bottom", "Both" },
                Enumerable.Range(0, (int)un32Count).Select(i => Marshal.PtrToStringUni(npParam + i * (int)un32Size)));

            // A setting that is not served, such as APD_DM_COPIES, gives ERROR_BAD_COMMAND instead
            // of an empty range.
            Assert.Equal(APDDM.ERROR_BAD_COMMAND, apddm.GetRange(APDDM.APD_DM_COPIES, out _, out _, out _));
            apddm.Close();
        }

        [Fact]
        public void GetData_ReadsTheValueAndAValuesName()
        {
            APDDM apddm = Open("data", APDDM.APD_OPEN_FACTORY_DEFAULT);
            Assert.Equal((uint)APDDM.APD_DC_PAPERSAVE_NONE, GetValue(apddm, APDDM.APD_DM_PAPERSAVE));

            Assert.Equal(APDDM.ERROR_SUCCESS, apddm.GetData(APDDM.GET_STRING_COMMAND_ID(APDDM.APD_DM_PAPERSAVE, (uint)APDDM.APD_DC_PAPERSAVE_BOTTOM), out IntPtr npParam, out uint un32Size));
            Assert.Equal("Bottom", Marshal.PtrToStringUni(npParam));
            // The size counts the UTF-16 terminator: "Bottom" has 6 characters plus one null, and
            // 7 × 2 = 14 bytes.
            Assert.Equal(14u, un32Size);

            // A value with no name, such as 9, is reported as a bad parameter, not a bad command.
            Assert.Equal(APDDM.ERROR_INVALID_PARAMETER, apddm.GetData(APDDM.GET_STRING_COMMAND_ID(APDDM.APD_DM_PAPERSAVE, 9), out _, out _));
            Assert.Equal(APDDM.ERROR_BAD_COMMAND, apddm.GetData(APDDM.APD_DM_COPIES, out _, out _));
            apddm.Close();
        }

        [Fact]
        public void SetData_ChangesAValueAndSavesItForTheQueue()
        {
            APDDM apddm = Open("set", APDDM.APD_OPEN_SYSTEM_DEFAULT);
            Assert.Equal(APDDM.ERROR_SUCCESS, SetValue(apddm, APDDM.APD_DM_INPUT_UNIT, APDDM.APD_DM_INPUT_UNIT_INCH));
            // None of the four refused calls that follow may change the value: a short size, the
            // out-of-range value 7, a null buffer and an unserved command. The read after them
            // still expects INCH.
            Assert.Equal(APDDM.ERROR_INCORRECT_SIZE, SetValue(apddm, APDDM.APD_DM_INPUT_UNIT, APDDM.APD_DM_INPUT_UNIT_MM, 2));
            Assert.Equal(APDDM.ERROR_INVALID_PARAMETER, SetValue(apddm, APDDM.APD_DM_INPUT_UNIT, 7));
            Assert.Equal(APDDM.ERROR_INVALID_PARAMETER, apddm.SetData(APDDM.APD_DM_INPUT_UNIT, IntPtr.Zero, 4));
            Assert.Equal(APDDM.ERROR_BAD_COMMAND, SetValue(apddm, APDDM.APD_DM_COPIES, 1));
            Assert.Equal((uint)APDDM.APD_DM_INPUT_UNIT_INCH, GetValue(apddm, APDDM.APD_DM_INPUT_UNIT));

            // The test expects a later system-default open to read the state this SetData(0, …)
            // call saw, INCH, not the MM set after it without another such call.
            Assert.Equal(APDDM.ERROR_SUCCESS, apddm.SetData(0, IntPtr.Zero, 0));
            Assert.Equal(APDDM.ERROR_SUCCESS, SetValue(apddm, APDDM.APD_DM_INPUT_UNIT, APDDM.APD_DM_INPUT_UNIT_MM));
            apddm.Close();

            apddm = Open("set", APDDM.APD_OPEN_SYSTEM_DEFAULT);
            Assert.Equal((uint)APDDM.APD_DM_INPUT_UNIT_INCH, GetValue(apddm, APDDM.APD_DM_INPUT_UNIT));
            apddm.Close();
            // A factory-default open ignores what was saved and still gives
            // APD_DM_INPUT_UNIT_NONE.
            apddm = Open("set", APDDM.APD_OPEN_FACTORY_DEFAULT);
            Assert.Equal((uint)APDDM.APD_DM_INPUT_UNIT_NONE, GetValue(apddm, APDDM.APD_DM_INPUT_UNIT));
            apddm.Close();
        }

        [Fact]
        public void GetDevmodeW_GivesItsSizeThenTheDevmode()
        {
            // The name has non-ASCII letters and 38 characters, so it tests both the UTF-16 copy
            // and truncation to 31 characters plus a terminator in the 32-character device-name
            // field.
            const string strDevName = "Kassendrucker für die Küche, Nummer 12";
            APDDM apddm = Open(strDevName, APDDM.APD_OPEN_FACTORY_DEFAULT);
            // Rotation is set first so that it shows up in the driver-private bytes read below.
            Assert.Equal(APDDM.ERROR_SUCCESS, SetValue(apddm, APDDM.APD_DM_ROTATE180, (uint)APDDM.APD_BC_ROTATE_180));

            Assert.Equal(APDDM.ERROR_SUCCESS, apddm.GetDevmodeW(IntPtr.Zero, out uint un32Size));
            // 240 is 220 public bytes plus 20 driver bytes, which matches the two size words
            // checked below.
            Assert.Equal(240u, un32Size);
            IntPtr npDM = Marshal.AllocHGlobal((int)un32Size);
            try
            {
                Assert.Equal(APDDM.ERROR_SUCCESS, apddm.GetDevmodeW(npDM, out un32Size));
                Assert.Equal(strDevName.Substring(0, 31), Marshal.PtrToStringUni(npDM));
                // The offsets follow the DEVMODEW layout: 64 bytes of device name, then the spec
                // version at 64, the public size at 68 and the driver-extra size at 70.
                Assert.Equal(0x0401, Marshal.ReadInt16(npDM, 64));
                Assert.Equal(220, Marshal.ReadInt16(npDM, 68));
                Assert.Equal(20, Marshal.ReadInt16(npDM, 70));
                // Driver bytes start right after the 220 public bytes, and the rotation is
                // expected in their fifth 32-bit word.
                Assert.Equal(APDDM.APD_BC_ROTATE_180, Marshal.ReadInt32(npDM, 220 + 4 * 4));
            }
            finally
            {
                Marshal.FreeHGlobal(npDM);
            }
            apddm.Close();
        }

        [Fact]
        public void Close_FreesTheHandleOnce()
        {
            APDDM first = Open("close", APDDM.APD_OPEN_FACTORY_DEFAULT);
            APDDM second = Open("close", APDDM.APD_OPEN_FACTORY_DEFAULT);
            // The two opens of the same queue get separate handles, so closing first leaves second
            // still closable. A second Close, any call after Close, and Close on an instance that
            // was never opened all give ERROR_INVALID_HANDLE.
            Assert.Equal(APDDM.ERROR_SUCCESS, first.Close());
            Assert.Equal(APDDM.ERROR_INVALID_HANDLE, first.Close());
            Assert.Equal(APDDM.ERROR_INVALID_HANDLE, first.GetData(APDDM.APD_DM_PAPERSAVE, out _, out _));
            Assert.Equal(APDDM.ERROR_SUCCESS, second.Close());
            Assert.Equal(APDDM.ERROR_INVALID_HANDLE, new APDDM().Close());
        }

        [Fact]
        public void CommandIdMacros_BuildTheAttributeCommands()
        {
            // The expected IDs are literal values, so any change in how the macros combine a
            // command with a value breaks this test.
            Assert.Equal(0x0000100Cu, APDDM.GET_ENUM_STRING_COMMAND_ID(APDDM.APD_DM_PAPERSAVE));
            Assert.Equal(0x0002200Eu, APDDM.GET_STRING_COMMAND_ID(APDDM.APD_DM_INPUT_UNIT, APDDM.APD_DM_INPUT_UNIT_INCH));
            Assert.Equal(0x00B42001u, APDDM.GET_STRING_COMMAND_ID(APDDM.APD_DM_ROTATE180, (uint)APDDM.APD_BC_ROTATE_180));
        }

        [Fact]
        public void EveryMethod_ReturnsNotFoundDllWrapper_WithoutEAPDM32()
        {
            // An import resolver can be set only once per assembly, so a separate load context
            // supplies a fresh copy to set it on. The copy in the default context keeps resolving
            // normally for the other tests.
            AssemblyLoadContext context = new AssemblyLoadContext("without EAPDM32");
            Assembly library = context.LoadFromAssemblyPath(typeof(APDDM).Assembly.Location);
            // Every import is pointed at a path under "missing/", so NativeLibrary.Load throws
            // DllNotFoundException for each native call. The wrapper is expected to report that as
            // ERROR_NOT_FOUND_DLL_WRAPPER.
            NativeLibrary.SetDllImportResolver(library, (name, assembly, path) => NativeLibrary.Load("missing/" + name));
            // dynamic is needed because this APDDM type differs from the compile-time one. The
            // constants still come from the default copy, since they are plain values.
            dynamic apddm = Activator.CreateInstance(library.GetType(typeof(APDDM).FullName));

            // Each result is cast to uint so that Assert.Equal compares two uint values instead of
            // binding through dynamic.
            Assert.Equal(APDDM.ERROR_NOT_FOUND_DLL_WRAPPER, (uint)apddm.OpenW("queue", APDDM.APD_OPEN_SYSTEM_DEFAULT, IntPtr.Zero));
            Assert.Equal(APDDM.ERROR_NOT_FOUND_DLL_WRAPPER, (uint)apddm.GetRange(APDDM.APD_DM_PAPERSAVE, out IntPtr npParam, out uint un32Size, out uint un32Count));
            Assert.Equal(APDDM.ERROR_NOT_FOUND_DLL_WRAPPER, (uint)apddm.GetData(APDDM.APD_DM_PAPERSAVE, out npParam, out un32Size));
            Assert.Equal(APDDM.ERROR_NOT_FOUND_DLL_WRAPPER, (uint)apddm.SetData(0u, IntPtr.Zero, 0u));
            Assert.Equal(APDDM.ERROR_NOT_FOUND_DLL_WRAPPER, (uint)apddm.GetDevmodeW(IntPtr.Zero, out un32Size));
            Assert.Equal(APDDM.ERROR_NOT_FOUND_DLL_WRAPPER, (uint)apddm.Close());
        }
    }
}
