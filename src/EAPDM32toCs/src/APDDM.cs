/*
 * Wraps the native EAPDM32.dll printer-driver settings API behind instance methods that share one
 * native handle. OpenW obtains that handle into m_npPrinterHandle. GetRange, GetData, SetData and
 * GetDevmodeW pass it to the matching native call, and Close hands it back, so OpenW must succeed
 * before the others are meaningful. On a normal call every wrapper returns the native status code
 * unchanged. When the call throws, the wrapper returns one of the ERROR_*_WRAPPER codes instead of
 * letting the exception escape. The constants give callers the status codes, item keys, option
 * values and attribute bits, and the two helper methods build command IDs from them.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace com.mivolix.pos.driver
{
    /// <summary>APDriver Data Management Class</summary>
    public class APDDM
    {
        //========================================================================
        //                          ERROR_CODE
        //========================================================================
        /// <summary>The operation completed successfully.</summary>
        public const uint ERROR_SUCCESS = 0x00000000;

        /// <summary>The specified file cannot be found.</summary>
        public const uint ERROR_FILE_NOT_FOUND = 0x00000002;

        /// <summary>Access is denied.</summary>
        public const uint ERROR_ACCESS_DENIED = 0x00000005;

        /// <summary>The specified device instance is invalid.</summary>
        public const uint ERROR_INVALID_HANDLE = 0x00000006;

        /// <summary>Allocated memory is insufficient.</summary>
        public const uint ERROR_NOT_ENOUGH_MEMORY = 0x00000008;

        /// <summary>The specified program is invalid.</summary>
        public const uint ERROR_BAD_COMMAND = 0x00000016;

        /// <summary>The request is not supported.</summary>
        public const uint ERROR_NOT_SUPPORTED = 0x00000032;

        /// <summary>Specified APDM_Open parameter is invalid.</summary>
        public const uint ERROR_INVALID_PARAMETER = 0x00000057;

        /// <summary>Could not open the specified file.</summary>
        public const uint ERROR_OPEN_FAILED = 0x0000006E;

        /// <summary>Request payload is too small.</summary>
        public const uint ERROR_INSUFFICIENT_BUFFER = 0x0000007A;

        /// <summary>Return value is invalid or lacks size.</summary>
        public const uint ERROR_INCORRECT_SIZE = 0x000005B6;

        /// <summary>The DLL could not be loaded normally</summary>
        public const uint ERROR_NOT_FOUND_DLL_WRAPPER = 0x00002328;

        /// <summary>Not enough memory resources are available to process this command</summary>
        public const uint ERROR_OUTOF_MEMORY_WRAPPER = 0x00002329;

        /// <summary>Some error occurred in underlying layer.</summary>
        public const uint ERROR_ANY_WRAPPER = 0x0000232A;

        //========================================================================
        //                          DMM PROPERTY FLAG
        //========================================================================
        /// <summary>Properties for which modifications are disabled.</summary>  
        public const uint APD_DMM_PROTECTED = 0x80000000;

        /// <summary>Properties for which data is read-only.</summary>
        public const uint APD_DMM_NOENUMPARAM = 0x40000000;

        /// <summary>
        ///   Properties for which SetData will not check the input parameter value.
        /// </summary>
        public const uint APD_DMM_NOCHECKPARAM = 0x20000000;

        /// <summary>
        ///   Properties for which modifications are not possible.
        ///   For these properties, APD_DMM_NOCHECKPARAM will be appended internally.
        /// </summary>
        public const uint APD_DMM_NOSETPARAM = 0x10000000;

        /// <summary>Properties for which data cannot be referenced.</summary>
        public const uint APD_DMM_NOGETPARAM = 0x08000000;

        /// <summary>Properties for which values are effective only on the printer driver properties dialog.</summary>
        public const uint APD_DMM_PRINTERPROP = 0x04000000;

        /// <summary>Function start type of the return value of APDDM_GetData.</summary>
        public const uint APD_DM_ATTRIBUTE_MASK = 0x0000F000;

        /// <summary>Specify when acquiring strings prepared in advance by APD with the APDDM_GetData () function.
        /// Used with the APDDM_GetRange () function.</summary>
        public const uint APD_DM_ATTRIBUTE_ENUM_STRING = 0x00001000;

        /// <summary>Specify when acquiring paper size list with the APDDM_GetData () function.</summary>
        public const uint APD_DM_ATTRIBUTE_GET_STRING = 0x00002000;

        //========================================================================
        //                          DMM ITEM
        //========================================================================
        /// <summary>No functionality, just for internal use.</summary>
        public const uint APD_DM_RESOLUTION = 0x00000001;

        /// <summary>No functionality, just for internal use.</summary>
        public const uint APD_DM_COLOR = 0x00000002;

        /// <summary>No functionality, just for internal use.</summary>
        public const uint APD_DM_COPIES = 0x00000003;

        /// <summary>No functionality, just for internal use.</summary>
        public const uint APD_DM_COLLATE = 0x00000004;

        /// <summary>No functionality, just for internal use.</summary>
        public const uint APD_DM_REVERSE_ORDER = 0x00000005;

        /// <summary>No functionality, just for internal use.</summary>
        public const uint APD_DM_PAPER_SIZE = 0x00000006;

        /// <summary>No functionality, just for internal use.</summary>
        public const uint APD_DM_PAPER_SIZE_OUT = 0x00000007;

        /// <summary>No functionality, just for internal use.</summary>
        public const uint APD_DM_PAPER_OFFSET_X = 0x00000008;

        /// <summary>No functionality, just for internal use.</summary>
        public const uint APD_DM_PAPER_OFFSET_Y = 0x00000009;

        /// <summary>No functionality, just for internal use.</summary>
        public const uint APD_DM_ORIENTATION = 0x0000000A;

        /// <summary>No functionality, just for internal use.</summary>
        public const uint APD_DM_ZOOM = 0x0000000B;

        /// <summary>No functionality, just for internal use.</summary>
        public const uint APD_DM_PAPERSAVE = 0x0000000C;

        /// <summary>No functionality, just for internal use.</summary>
        public const uint APD_DM_PRINT_MODE = 0x0000000D;

        /// <summary>No functionality, just for internal use.</summary>
        public const uint APD_DM_INPUT_UNIT = 0x0000000E;

        /// <summary>Data key value per APDDM extension item.</summary>
        public const uint APD_DM_PAPER_BIN = 0x0000000F;

        /// <summary>Data key value per APDDM extension item.</summary>
        public const uint APD_DM_SPEED_DEVICE = 0x00000010;

        /// <summary>Data key value per APDDM extension item.</summary>
        public const uint APD_DM_FEED_AFTER_CUT = 0x00000011;

        /// <summary>Data key value per APDDM dedicated MivolixOriginal extension item.</summary>
        public const uint APD_DM_REPLACEFONT = 0x00000012;

        //========================================================================
        //                          OTHER PRINTER PROPERTIES
        //========================================================================
        /// <summary>Data key value per APDDM dedicated MivolixOriginal extension item.</summary>
        public const uint APD_DM_ROTATE180 = (0x00000001 | 0x00010000);

        /// <summary>Data key value per APDDM dedicated MivolixOriginal extension item.</summary>
        public const uint APD_DM_TEXT_AS_GRAPHICS = (0x00000002 | 0x00010000);

        //========================================================================
        //                          APDM_Open SETTINGS
        //========================================================================
        /// <summary>Specifies the initial value of printer driver.</summary>
        public const uint APD_OPEN_SYSTEM_DEFAULT = 0x00000001;

        /// <summary>Specifies the output DEVMODE value</summary>
        public const uint APD_OPEN_FACTORY_DEFAULT = 0x00000002;

        /// <summary>Specifies the input DEVMODE value</summary>
        public const uint APD_OPEN_INPUT_DM = 0x00000003;

        //========================================================================
        //                          ROTATE180 SETTINGS
        //========================================================================
        /// <summary>Rotate 0°，Option: APD_DM_ROTATE180</summary>
        public const Int16 APD_BC_ROTATE_0 = 0x00000000;

        /// <summary>Rotate 90°，Option: APD_DM_ROTATE180</summary>
        public const Int16 APD_BC_ROTATE_90 = 0x0000005A;

        /// <summary>Rotate 180°，Option: APD_DM_ROTATE180</summary>
        public const Int16 APD_BC_ROTATE_180 = 0x000000B4;

        /// <summary>Rotate 270°，Option: APD_DM_ROTATE180</summary>
        public const Int16 APD_BC_ROTATE_270 = 0x0000010E;

        //========================================================================
        //                          DC PAPERSAVE SETTINGS
        //========================================================================
        /// <summary>Paper save off，Option: APD_DM_PAPERSAVE</summary>
        public const Int16 APD_DC_PAPERSAVE_NONE = 0x00000000;

        /// <summary>Paper save on of top details，Option: APD_DM_PAPERSAVE</summary>
        public const Int16 APD_DC_PAPERSAVE_TOP = 0x00000001;

        /// <summary>Paper save on of last details，Option: APD_DM_PAPERSAVE</summary>
        public const Int16 APD_DC_PAPERSAVE_BOTTOM = 0x00000002;

        /// <summary>Paper save on of top and last details，Option: APD_DM_PAPERSAVE</summary>
        public const Int16 APD_DC_PAPERSAVE_BOTH = 0x00000003;

        //========================================================================
        //                          INPUT UNIT SETTINGS
        //========================================================================
        /// <summary>
        ///  Be treated as application coordinate (logical device unit.
        ///  APD driver will judge the unit from OS who send a printing command).
        ///  Option: APD_DM_INPUT_UNIT
        /// </summary>
        public const UInt16 APD_DM_INPUT_UNIT_NONE = 0x00000000;

        /// <summary>Set to mm，Option: APD_DM_INPUT_UNIT</summary>
        public const UInt16 APD_DM_INPUT_UNIT_MM = 0x00000001;

        /// <summary>Set to inch，Option: APD_DM_INPUT_UNIT</summary>
        public const UInt16 APD_DM_INPUT_UNIT_INCH = 0x00000002;

        //========================================================================
        //                          DC AFTER CUT SETTINGS
        //========================================================================
        /// <summary>Need to be fed after highlighting wait，Option: APD_DM_FEED_AFTER_CUT</summary>
        public const UInt16 APD_DC_AFTER_CUT_NONE = 0x00000000;

        /// <summary>Not need to be fed after highlighting wait，Option: APD_DM_FEED_AFTER_CUT</summary>
        public const UInt16 APD_DC_AFTER_CUT_ABLE = 0x00000001;

        //========================================================================
        //                          REPLACEFONT SETTINGS
        //========================================================================
        /// <summary>No additional senddata settings</summary>
        public const uint APD_DM_REPLACEFONT_NONE = 0x00000000;

        /// <summary>Additional senddata settings for font</summary>
        public const uint APD_DM_REPLACEFONT_ABLE = 0x00000001;

        //========================================================================
        //                          Device Handle
        //========================================================================
        /// <summary>printer handle</summary>
        private IntPtr m_npPrinterHandle;

        //========================================================================
        //                         DLLImport Functions
        //========================================================================
        [DllImport("EAPDM32.dll", CharSet = CharSet.Auto)]
        private static extern uint APDDM_OpenW(
            string strDevName,
            uint un32Type,
            IntPtr npDM,
            [Out]out IntPtr npDev);

        /// <summary>
        /// The native function fills the count before the size, while the public GetRange lists
        /// size before count. The wrapper matches them by variable name, so a change to either
        /// parameter order must keep that pairing or the two values will be swapped.
        /// </summary>
        [DllImport("EAPDM32.dll", CharSet = CharSet.Auto)]
        private static extern uint APDDM_GetRange(
            IntPtr npHandle,
            uint un32Command,
            [Out]out IntPtr npParam,
            out uint un32Count,
            out uint un32Size);

        /// <summary>
        /// Only the pointer value crosses back through the out IntPtr. The data behind it stays
        /// wherever the native side put it, and nothing here copies or frees it.
        /// </summary>
        [DllImport("EAPDM32.dll", CharSet = CharSet.Auto)]
        private static extern uint APDDM_GetData(
            IntPtr npHandle,
            uint un32Command,
            [Out]out IntPtr npParam,
            out uint un32Size);

        /// <summary>
        /// The IntPtr passes the caller's buffer address through as is. The buffer must stay valid
        /// and hold un32Size bytes for the duration of the call.
        /// </summary>
        [DllImport("EAPDM32.dll", CharSet = CharSet.Auto)]
        private static extern uint APDDM_SetData(
            IntPtr npHandle,
            uint un32Command,
            IntPtr npParam,
            uint un32Size);

        /// <summary>
        /// npDM is a buffer the caller supplies, and un32Size is written back by the native side.
        /// This lets a caller learn the needed size first and then pass a buffer of that size.
        /// </summary>
        [DllImport("EAPDM32.dll", CharSet = CharSet.Auto)]
        private static extern uint APDDM_GetDevModeW(IntPtr npHandle, IntPtr npDM, out uint un32Size);

        /// <summary>
        /// Takes the handle produced by APDDM_OpenW. No other native function declared here
        /// releases it.
        /// </summary>
        [DllImport("EAPDM32.dll", CharSet = CharSet.Auto)]
        private static extern uint APDDM_Close(IntPtr npHandle);

        //========================================================================
        //                         Wrapper process
        //========================================================================

        ////////////////////       Macro       ///////////////////////////
       
        /// <summary>
        /// Get enumerated character string data.
        /// </summary>
        /// <param name="COMMAND">Condition</param>
        public static UInt32 GET_ENUM_STRING_COMMAND_ID(UInt32 COMMAND)
        {
            // ORs the enum-string bit into the item key. That bit lies inside
            // APD_DM_ATTRIBUTE_MASK. Example: APD_DM_PAPER_SIZE (0x00000006) | 0x00001000 gives
            // 0x00001006, and the key's own low bits stay unchanged.
            return (COMMAND | APD_DM_ATTRIBUTE_ENUM_STRING);
        }

        /// <summary>
        /// Get enumerated character string
        /// </summary>
        /// <param name="COMMAND">Condition</param>
        /// <param name="ID">Setting</param>
        public static UInt32 GET_STRING_COMMAND_ID(UInt32 COMMAND, UInt32 ID)
        {
            // Puts COMMAND in the low 16 bits and ID in the high 16 bits, then sets the get-string
            // attribute bit. Example: COMMAND 0x0006 and ID 2 give MAKELONG 0x00020006, and ORing
            // in 0x00002000 yields 0x00022006. Because MAKELONG masks each half to 16 bits, higher
            // bits are dropped. For APD_DM_ROTATE180 (0x00010001) only 0x0001 survives in the low
            // half.
            return (MAKELONG(COMMAND, ID) | APD_DM_ATTRIBUTE_GET_STRING);
        }

        /////////////////////////        Process          //////////////////////////

        /// <summary>
        /// Accessing new print queue and printer driver. 
        /// </summary>
        /// <param name="strDevName">Name of the queue for which you want to acquire the handle to.</param>
        /// <param name="un32Type">How to handle the queue settings, etc.</param>
        /// <param name="npDM">Pointer to DEVMODEW, not used in current version..</param>
        /// <returns>If the function returns successfully, it returns
        /// ERROR_SUCCESS.
        /// Otherwise ERROR_OUTOF_MEMORY_WRAPPER, ERROR_ANY_WRAPPER, ERROR_NOT_FOUND_DLL_WRAPPER or any other errors(unknown) are returned.</returns>
        public UInt32 OpenW(
            string strDevName,
            uint un32Type,
            IntPtr npDM)
        {
            // Starts equal to ERROR_SUCCESS, but the try and every catch below assign it. This
            // starting value is therefore never what gets returned.
            UInt32 ret = 0;
            // The native call is the only step that can throw here, so every failure is turned
            // into a status code and none escapes to the caller.
            try
            {
                // Clearing the field first matters when the call throws before the out argument is
                // written, for example when the DLL cannot be loaded. In that case the object
                // holds IntPtr.Zero instead of a handle left over from an earlier open.
                m_npPrinterHandle = IntPtr.Zero;
                // On success the native side writes the handle straight into the shared field,
                // which every later method passes back. npDM is forwarded without being read or
                // changed.
                ret = APDDM_OpenW(strDevName, un32Type, npDM, out m_npPrinterHandle);
            }
            catch (OutOfMemoryException)
            {
                // Only OpenW and GetDevmodeW give OutOfMemoryException its own code. The other
                // wrappers report it as ERROR_ANY_WRAPPER through their general catch.
                ret = APDDM.ERROR_OUTOF_MEMORY_WRAPPER;
            }
            catch (DllNotFoundException)
            {
                // Thrown when EAPDM32.dll cannot be loaded on the first call. This catch has to
                // come before the general one, because C# rejects a specific catch placed after
                // catch (Exception).
                ret = APDDM.ERROR_NOT_FOUND_DLL_WRAPPER;
            }
            catch (Exception)
            {
                // Every other interop failure, such as a missing entry point, collapses into this
                // one code. The exception object and its message are discarded.
                ret = APDDM.ERROR_ANY_WRAPPER;
            }
            // Native status values pass through as returned, and the ERROR_*_WRAPPER values mark
            // calls that failed in the interop layer. The caller tells these outcomes apart by the
            // code alone.
            return ret;
        }

        /// <summary>
        /// Close printer driver.
        /// </summary>
        /// <returns>If the function returns successfully, it returns
        /// ERROR_SUCCESS.
        /// Otherwise ERROR_ANY_WRAPPER or ERROR_NOT_FOUND_DLL_WRAPPER or any other errors(unknown) are returned.</returns>
        public UInt32 Close()
        {
            // Overwritten on every path below, so this starting value never reaches the caller.
            UInt32 ret = 0;
            try
            {
                // Passes whatever handle OpenW stored. If OpenW was never called, or threw, the
                // field is IntPtr.Zero and the native function receives that value. This method
                // does not change the field.
                ret = APDDM_Close(m_npPrinterHandle);
               
            }
            catch (DllNotFoundException)
            {
                // Same DLL-load failure mapping as in OpenW. If the library could not be loaded at
                // open time, it cannot be loaded here either.
                ret = APDDM.ERROR_NOT_FOUND_DLL_WRAPPER;
            }
            catch (Exception)
            {
                // OutOfMemoryException is not caught separately in Close, so it lands here as
                // ERROR_ANY_WRAPPER.
                ret = APDDM.ERROR_ANY_WRAPPER;
            }

            // Returned unchanged to the caller. No cleanup runs here whatever the outcome.
            return ret;
        }

        /// <summary>
        /// API to check items which can be set in settings from the driver.
        /// </summary>
        /// <param name="un32Command">Print information to acquire from the driver It is the same as the upper three digits of APD_DM_xx extension.</param>
        /// <param name="npParam">If APD_DM_ATTRIBUTE_ENUM_STRING is specified, it is the character string array pointer. 
        /// Otherwise the array pointer for the available ULONG.
        /// If APD_DM_ATTRIBUTE_ENUM_STRING is specified, select a variable corresponding to ASCII or Unicode programming environment. </param>
        /// <param name="un32Count">Number of acquired.</param>
        /// <param name="un32Size">Sizeof(ULONG or Array size)</param>
        /// <returns>ERROR_SUCCESS   正常終了した。          | Normally terminated.
        /// ERROR_INVALID_HANDLE     ハンドルが不正である。   | Handle is illegal.
        /// ERROR_INVALID_PARAMETER  引数が不正である。      | Argument is illegal.
        /// ERROR_NOT_SUPPORTED      処理がサポートされていない。 | It does not support the processing.
        /// ERROR_INSUFFICIENT_BUFFER  Bufferが不十分である。   | Buffer is insufficient.
        /// Otherwise ERROR_NOT_FOUND_DLL_WRAPPER, ERROR_ANY_WRAPPER or any other errors(unknown) are returned.</returns>
        public UInt32 GetRange(
            uint un32Command,
            out IntPtr npParam,
            out uint un32Size,
            out uint un32Count)
        {
            // Assigned on every path below, so this starting value is never returned.
            UInt32 ret = 0;
            // Out parameters must be assigned on every path. Presetting all three means a caller
            // who receives a wrapper error code sees IntPtr.Zero and 0 rather than undefined
            // values.
            npParam = IntPtr.Zero;
            un32Size = 0;
            un32Count = 0;
            // Any exception from the interop call is turned into a status code, and the preset out
            // values then stay as they are.
            try
            {
                // The arguments are passed in native order: count, then size. The returned pointer
                // is handed to the caller without being read, copied or freed. How to read it
                // depends on whether un32Command carries APD_DM_ATTRIBUTE_ENUM_STRING.
                ret = APDDM_GetRange(m_npPrinterHandle, un32Command, out npParam,
                    out un32Count, out un32Size);
            }
            catch (DllNotFoundException)
            {
                // DLL-load failure becomes its own wrapper code, and npParam, un32Size and
                // un32Count keep their preset empty values.
                ret = APDDM.ERROR_NOT_FOUND_DLL_WRAPPER;
            }
            catch (Exception)
            {
                // Covers every other exception, including OutOfMemoryException, which this method
                // does not single out.
                ret = APDDM.ERROR_ANY_WRAPPER;
            }
            // The out values are only meaningful when this is ERROR_SUCCESS. On any wrapper code
            // they remain IntPtr.Zero and 0.
            return ret;
        }

        /// <summary>
        /// Write a content to the print queue and the driver with a designated Command.
        /// </summary>
        /// <param name="un32Command">Print information to set in the driver It is the same as the upper three digits of APD_DM_xx extension.
        /// Lower one digit refers to the parameter for designating with npParam.
        /// If 0, indicates all information in the driver is to be set.</param>
        /// <param name="npParam">Print information parameter.
        /// If 0, indicates all information in the driver is to be set.</param>
        /// <param name="un32Size">Print information size. If 0, indicates all information in the driver is to be set.</param>
        /// <returns>ERROR_SUCCESS   正常終了した。          | Normally terminated.
        /// ERROR_INVALID_HANDLE     ハンドルが不正である。   | Handle is illegal.
        /// ERROR_INVALID_PARAMETER  引数が不正である。      | Argument is illegal.
        /// ERROR_NOT_ENOUGH_MEMORY  メモリが不十分である。   | Memory is insufficient.
        /// ERROR_BAD_COMMAND        ドライバはこの機能をサポートしていない。| The driver does not support this function.
        /// ERROR_INCORRECT_SIZE     un32Sizeが間違っている。  | un32Size is wrong.
        /// ERROR_NOT_SUPPORTED      処理がサポートされていない。 | It does not support the processing.
        /// Otherwise ERROR_NOT_FOUND_DLL_WRAPPER, ERROR_ANY_WRAPPER or any other errors(unknown) are returned.</returns>
        public UInt32 SetData(
            uint un32Command, 
            IntPtr npParam, 
            uint un32Size)
        {
            // Overwritten by the native result or by a catch, so it never reaches the caller as
            // is.
            UInt32 ret = 0;
            try
            {
               // Command, pointer and size go to the native side untouched. Building the buffer
               // layout the command expects is entirely the caller's job, and this wrapper checks
               // none of the three values.
               ret = APDDM_SetData(m_npPrinterHandle,un32Command,npParam,un32Size);
            }
            catch (DllNotFoundException)
            {
                // The library could not be loaded, so no settings were written.
                ret = APDDM.ERROR_NOT_FOUND_DLL_WRAPPER;
            }
            catch (Exception)
            {
                // OutOfMemoryException and any other interop failure end here as
                // ERROR_ANY_WRAPPER.
                ret = APDDM.ERROR_ANY_WRAPPER;
            }
            // The native status passes through unchanged. Values such as ERROR_INCORRECT_SIZE
            // therefore come from the native side, not from this wrapper.
            return ret;
        }

        /// <summary>
        /// The content is obtained from the print queue to the driver with a designated Command.
        /// </summary>
        /// <param name="un32Command">Requested print information It is the same as the upper three digits of APD_DM_xx extension.
        /// Lower one digit refers to the parameter for designating with npParam.
        /// If 0, indicates that all information terms are to be acquired.</param>
        /// <param name="npParam">Pointer to acquired information. If setting with un32Command is not necessary, specify the NULL.</param>
        /// <param name="un32Size">Pointer to size of parameter pointer.</param>
        /// <returns>ERROR_SUCCESS          Success |正常に終了した。
        /// ERROR_INSUFFICIENT_BUFFER        Insufficient payload.| ペイロードが不十分である。
        /// ERROR_INVALID_HANDLE             Invalid handle. | ハンドルが不正である。
        /// ERROR_INVALID_PARAMETER          Invalid argument.  | 引数が不正である。
        /// ERROR_NOT_ENOUGH_MEMORY          Insufficient memory. | メモリが不十分である。
        /// ERROR_BAD_COMMAND                 the driver does not support this function. | ドライバはこの機能をサポートしていない。
        /// ERROR_NOT_SUPPORTED                It does not support the processing.| 処理がサポートされていない。
        /// Otherwise ERROR_NOT_FOUND_DLL_WRAPPER, ERROR_ANY_WRAPPER or any other errors(unknown) are returned.</returns>
        public UInt32 GetData(
            uint un32Command,
            out IntPtr npParam,
            out uint un32Size)
        {
            // Every path assigns this, so the starting value is never returned.
            UInt32 ret = 0;
            // Preset because out parameters must be assigned even when the call throws. On a
            // wrapper error the caller sees IntPtr.Zero here.
            npParam = IntPtr.Zero;
            // Stays 0 unless the native call succeeds in writing a size.
            un32Size = 0;
            // Only the native call can throw inside this block. Its exceptions are turned into
            // status codes below.
            try
            {
                // un32Command may be a plain item key or an ID built with
                // GET_ENUM_STRING_COMMAND_ID or GET_STRING_COMMAND_ID, and the wrapper does not
                // inspect it. The pointer that comes back is passed on without being copied or
                // freed.
                ret = APDDM_GetData(m_npPrinterHandle, un32Command,
                    out npParam, out un32Size);
            }
            catch (DllNotFoundException)
            {
                // The DLL could not be loaded, and npParam and un32Size keep their empty presets.
                ret = APDDM.ERROR_NOT_FOUND_DLL_WRAPPER;
            }
            catch (Exception)
            {
                // OutOfMemoryException is not singled out in GetData, so it is reported here as
                // ERROR_ANY_WRAPPER.
                ret = APDDM.ERROR_ANY_WRAPPER;
            }
            // The out values should be used only when this is ERROR_SUCCESS.
            return ret;
        }

        /// <summary>
        /// Acquiring a DEVMODE. (with a NULL DEVMODE in the one acquirable size) 
        /// </summary>
        /// <param name="npDM">DEVMODE (Specify zero when acquiring uSize.).</param>
        /// <param name="un32Size">uSize (specify it only in acquiring the DEVMODE size.)</param>
        public UInt32 GetDevmodeW(IntPtr npDM, out uint un32Size)
        {
            // Replaced by the native result or a catch before returning.
            UInt32 ret = 0;
            // Preset so a caller who receives a wrapper code sees a size of 0. It is not a size
            // reported by the native side.
            un32Size = 0;
            // The expected use is two calls. First call with npDM equal to IntPtr.Zero to read the
            // required size, then call again with a buffer of at least that many bytes. This
            // wrapper neither allocates nor frees that buffer.
            try
            {

                // npDM is forwarded as is, so the native side writes into caller-owned memory. The
                // size comes back through the out parameter on both the size query and the fill
                // call.
                ret = APDDM_GetDevModeW(m_npPrinterHandle, npDM, out un32Size);
            }
            catch (OutOfMemoryException)
            {
                // Like OpenW, and unlike the other wrappers, this method reports
                // OutOfMemoryException with its own code.
                ret = APDDM.ERROR_OUTOF_MEMORY_WRAPPER;
            }
            catch (DllNotFoundException)
            {
                // The DLL could not be loaded, so the size stays 0 and the buffer is left
                // unwritten.
                ret = APDDM.ERROR_NOT_FOUND_DLL_WRAPPER;
            }
            catch (Exception)
            {
                // Every remaining interop failure collapses into this single code.
                ret = APDDM.ERROR_ANY_WRAPPER;
            }
            // A size read from un32Size is meaningful only when this value is ERROR_SUCCESS.
            return ret;
        }

        /// <summary>
        /// Follows the Win32 MAKELONG layout: a 32-bit word with x in the low half and y in the
        /// high half. GET_STRING_COMMAND_ID is its only user here.
        /// </summary>
        private static uint MAKELONG(uint x, uint y)
        {
            // Each half is masked to 16 bits before shifting, so overflow from either argument is
            // dropped. Example: x = 0x12345 and y = 3 give 0x2345 | 0x30000 = 0x00032345, and the
            // 1 above bit 15 of x is lost.
            return (x & 0xFFFF) | ((y & 0xFFFF) << 16);
        }


    }
}
