/*
 * Wraps the winmm MIDI functions through P/Invoke for one output port and one input port per
 * instance, and hands back raw MMSYSERR codes. Device queries fill a pinned buffer and convert it
 * to a caps struct. Output is opened without a callback, so SendLongMessage polls header flags
 * until the driver finishes. Input is opened with a caller delegate.
 * midiInPrepareHeaderWithAddBuffer pins a 64 KB buffer, queues an unmanaged header copy and starts
 * input; midiInRePrepareHeaderWithAddBuffer recycles it after each long message;
 * midiInUnprepareHeader stops input and frees both. The handles, header copy and pin are shared
 * instance fields.
 */
using System;
using System.Runtime.InteropServices;

namespace MidiAPIs
{
    /// <summary>
    /// Each instance holds at most one output handle and one input handle; opening a port again
    /// overwrites the field, so the earlier handle must be closed first.
    /// </summary>
    public class MidiAPI
    {
        //---------------------------------
        //  delegate
        //---------------------------------

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CallBackDelegate(
            IntPtr hMidiIn,
            uint wMsg,
            uint dwInstance,
            IntPtr dwParam1,
            uint dwParam2
        );

        //---------------------------------
        //  structure
        //---------------------------------

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct MIDIHDR
        {
            /*
            typedef struct
            {
              LPSTR    lpData;
              DWORD    dwBufferLength;
              DWORD    dwBytesRecorded;
              DWORD    dwUser;
              DWORD    dwFlags;
              struct midihdr_tag *lpNext;
              DWORD    reserved;
              DWORD    dwOffset;
              DWORD    dwReserved[8];
            } MIDIHDR, *PMIDIHDR, *LPMIDIHDR;
            */
            public IntPtr  lpData;
            /// <summary>
            /// Number of bytes at lpData the driver may read (output) or fill (input).
            /// </summary>
            public uint    dwBufferLength;
            /// <summary>
            /// Set by the driver for input buffers; GetByteLongMsg copies exactly this many bytes.
            /// </summary>
            public uint    dwBytesRecorded;
            /// <summary>
            /// Pointer-sized, so the fields after it are laid out differently on 32-bit and 64-bit
            /// processes.
            /// </summary>
            public IntPtr  dwUser;
            /// <summary>
            /// MHDR_* bits written by the driver; the polling loops test MHDR_PREPARED and
            /// MHDR_DONE here.
            /// </summary>
            public uint    dwFlags;
            public uint    lpNext; // struct midihdr_tag *lpNext;
            public uint    reserved;
            public uint    dwOffset;
            /// <summary>
            /// Eight pointer-sized slots; the array must hold RESERVEDLEN of them or StructureToPtr
            /// will fail.
            /// </summary>
            [MarshalAs( UnmanagedType.ByValArray, SizeConst = RESERVEDLEN )]
            public IntPtr[]   dwReserved;
        }

        /// <summary>
        /// Filled by midiInGetDevCapsW: two ushorts and a uint take 8 bytes, szPname takes 32
        /// UTF-16 chars (64 bytes), dwSupport adds 4, so Marshal.SizeOf gives 76.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct MIDIINCAPS
        {
            /*
              typedef struct { 
                WORD      wMid; 
                WORD      wPid; 
                MMVERSION vDriverVersion; 
                CHAR      szPname[MAXPNAMELEN]; 
                DWORD      dwSupport; 
              } MIDIINCAPS 
            */
            public ushort  wMid;
            public ushort  wPid;
            public uint    vDriverVersion;
            /// <summary>
            /// Marshaled as an inline array of MAXPNAMELEN wide chars rather than a string pointer,
            /// matching the fixed array inside the native struct.
            /// </summary>
            [MarshalAs( UnmanagedType.ByValTStr, SizeConst = MAXPNAMELEN )]
            public string  szPname;
            public uint    dwSupport;
        }
        /// <summary>
        /// Same leading fields as MIDIINCAPS, then four ushorts and a uint: 8 + 64 + 8 + 4 = 84
        /// bytes by Marshal.SizeOf.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct MIDIOUTCAPS
        {
            /*
              typedef struct { 
                WORD      wMid; 
                WORD      wPid; 
                MMVERSION vDriverVersion; 
                CHAR      szPname[MAXPNAMELEN]; 
                WORD      wTechnology; 
                WORD      wVoices; 
                WORD      wNotes; 
                WORD      wChannelMask; 
                DWORD      dwSupport; 
              } MIDIOUTCAPS 
            */
            public ushort  wMid;
            public ushort  wPid;
            public uint    vDriverVersion;
            [MarshalAs( UnmanagedType.ByValTStr, SizeConst = MAXPNAMELEN )]
            public string  szPname;
            public ushort  wTechnology;
            public ushort  wVoices;
            public ushort  wNotes;
            public ushort  wChannelMask;
            public uint    dwSupport;
        }

        //---------------------------------
        //  extended constant values
        //---------------------------------

        const int BUFSIZE = 65536; // 64Kbytes
        /// <summary>
        /// Character count of szPname in both caps structs.
        /// </summary>
        const int MAXPNAMELEN = 32;
        /// <summary>
        /// Length of dwReserved; every MIDIHDR built here sets an array of exactly this size before
        /// marshaling.
        /// </summary>
        const int RESERVEDLEN = 8;

        // Error values

        public const int MMSYSERR_NOERROR = 0;
        /// <summary>
        /// All public wrappers return these codes unchanged; zero is success, and callers compare
        /// against MMSYSERR_NOERROR.
        /// </summary>
        public const int MMSYSERR_ERROR = 1;
        public const int MMSYSERR_BADDEVICEID = 2;
        public const int MMSYSERR_NOTENABLED = 3;
        public const int MMSYSERR_ALLOCATED = 4;
        public const int MMSYSERR_INVALHANDLE = 5;
        public const int MMSYSERR_NODRIVER = 6;
        public const int MMSYSERR_BASE = 0;
        public const int WAVERR_BASE = 32;
        public const int MIDIERR_BASE = 64;
        public const int TIMERR_BASE = 96;
        public const int JOYERR_BASE = 160;
        public const int MCIERR_BASE = 256;
        public const int MIXERR_BASE = 1024;

        // Other MIDIHDR constant

        public const int MHDR_DONE = 1;
        /// <summary>
        /// Bit flags combined in dwFlags, so they are tested with a mask, never with equality on
        /// the whole field.
        /// </summary>
        public const int MHDR_PREPARED = 2;
        public const int MHDR_INQUEUE = 4;
        public const int MHDR_ISSTRM = 8;

        // CALLBACK values
        public const int CALLBACK_TYPEMASK = 0x00070000;
        /// <summary>
        /// Values for the dwFlags argument of the open calls; output uses CALLBACK_NULL and input
        /// uses CALLBACK_FUNCTION.
        /// </summary>
        public const int CALLBACK_NULL = 0x00000000;
        public const int CALLBACK_WINDOW = 0x00010000;
        public const int CALLBACK_TASK = 0x00020000;
        public const int CALLBACK_FUNCTION = 0x00030000;

        // Flags values

        public const int MIDI_IO_STATUS = 0x00000020;

        // MIDI callback message values

        public const int MIM_OPEN = 0x3C1;
        /// <summary>
        /// wMsg values passed to CallBackDelegate; MIM_DATA carries a packed short message in
        /// dwParam1 and MIM_LONGDATA carries the MIDIHDR address.
        /// </summary>
        public const int MIM_CLOSE = 0x3C2;
        public const int MIM_DATA = 0x3C3;
        public const int MIM_LONGDATA = 0x3C4;
        public const int MIM_ERROR = 0x3C5;
        public const int MIM_LONGERROR = 0x3C6;
        public const int MOM_OPEN = 0x3C7;
        public const int MOM_CLOSE = 0x3C8;
        public const int MOM_DONE = 0x3C9;

        //---------------------------------
        //  imported dll files.
        //---------------------------------

        // Midi Out functions

        [DllImport( "winmm.dll", CallingConvention = CallingConvention.StdCall,
            ExactSpelling = false, SetLastError = true )]
        [return: MarshalAs( UnmanagedType.U4 )]
        private static extern uint midiOutGetNumDevs();

        // Midi In functions
        [DllImport( "winmm.dll", CallingConvention = CallingConvention.StdCall,
            ExactSpelling = false, SetLastError = true )]
        [return: MarshalAs( UnmanagedType.U4 )]
        private static extern uint midiInGetNumDevs();

        /// <summary>
        /// With CharSet.Unicode and ExactSpelling false the runtime binds to midiOutGetDevCapsW,
        /// which is why the caps structs use Unicode strings.
        /// </summary>
        [DllImport( "winmm.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode, ExactSpelling = false, SetLastError = true )]
        [return: MarshalAs( UnmanagedType.U4 )]
        private static extern uint midiOutGetDevCaps(
            [MarshalAs( UnmanagedType.U4 )] uint uDeviceID,
            // MIDIOUTCAPS*
            IntPtr lpMidiOutCaps,
            [MarshalAs( UnmanagedType.U4 )] uint cbMidiOutCaps );

        [DllImport( "winmm.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode, ExactSpelling = false, SetLastError = true )]
        [return: MarshalAs( UnmanagedType.U4 )]
        private static extern uint midiInGetDevCaps(
            [MarshalAs( UnmanagedType.U4 )] uint uDeviceID,
            // MIDIINCAPS*
            IntPtr lpMidiInCaps,
            [MarshalAs( UnmanagedType.U4 )] uint cbMidiInCaps );

        // Midi Out functions

        [DllImport( "winmm.dll", CallingConvention = CallingConvention.StdCall,
            ExactSpelling = false, SetLastError = true )]
        [return: MarshalAs( UnmanagedType.U4 )]
        private static extern uint midiOutOpen(
            [MarshalAs( UnmanagedType.SysUInt )] ref IntPtr lphMidiOut,
            [MarshalAs( UnmanagedType.U4 )] uint uDeviceID,
            // CallBackType
            [MarshalAs( UnmanagedType.FunctionPtr )] Delegate dwCallback,
            [MarshalAs( UnmanagedType.U4 )] uint dwInstance,
            [MarshalAs( UnmanagedType.U4 )] uint dwFlags );

        // Midi In functions

        [DllImport( "winmm.dll", CallingConvention = CallingConvention.StdCall,
            ExactSpelling = false, SetLastError = true )]
        [return: MarshalAs( UnmanagedType.U4 )]
        private static extern uint midiInOpen(
            [MarshalAs( UnmanagedType.SysUInt )] ref IntPtr lphMidiIn,
            [MarshalAs( UnmanagedType.U4 )] uint uDeviceID,
            // CallBackType
            [MarshalAs( UnmanagedType.SysUInt )] IntPtr dwCallback,
            [MarshalAs( UnmanagedType.SysUInt )] IntPtr dwInstance,
            [MarshalAs( UnmanagedType.U4 )] uint dwFlags );

        /// <summary>
        /// Begins delivery of MIM_DATA and MIM_LONGDATA to the callback; called only after the
        /// first buffer is queued.
        /// </summary>
        [DllImport( "winmm.dll", CallingConvention = CallingConvention.StdCall,
            ExactSpelling = false, SetLastError = true )]
        [return: MarshalAs( UnmanagedType.U4 )]
        private static extern uint midiInStart(
            [MarshalAs( UnmanagedType.SysUInt )] IntPtr hMidiIn );

        /// <summary>
        /// Stops input without returning the queued buffer; midiInUnprepareHeader follows it with
        /// midiInReset.
        /// </summary>
        [DllImport( "winmm.dll", CallingConvention = CallingConvention.StdCall,
            ExactSpelling = false, SetLastError = true )]
        [return: MarshalAs( UnmanagedType.U4 )]
        private static extern uint midiInStop(
            [MarshalAs( UnmanagedType.SysUInt )] IntPtr hMidiIn );

        [DllImport( "winmm.dll", CallingConvention = CallingConvention.StdCall,
            ExactSpelling = false, SetLastError = true )]
        [return: MarshalAs( UnmanagedType.U4 )]
        private static extern uint midiOutReset(
            [MarshalAs( UnmanagedType.SysUInt )] IntPtr hMidiOut );

        /// <summary>
        /// Hands back the queued input buffer so it can be unprepared.
        /// </summary>
        [DllImport( "winmm.dll", CallingConvention = CallingConvention.StdCall,
            ExactSpelling = false, SetLastError = true )]
        [return: MarshalAs( UnmanagedType.U4 )]
        private static extern uint midiInReset(
            [MarshalAs( UnmanagedType.SysUInt )] IntPtr hMidiIn );


        [DllImport( "winmm.dll", CallingConvention = CallingConvention.StdCall,
            ExactSpelling = false, SetLastError = true )]
        [return: MarshalAs( UnmanagedType.U4 )]
        private static extern uint midiOutClose(
            [MarshalAs( UnmanagedType.SysUInt )] IntPtr hMidiOut );

        [DllImport( "winmm.dll", CallingConvention = CallingConvention.StdCall,
            ExactSpelling = false, SetLastError = true )]
        [return: MarshalAs( UnmanagedType.U4 )]
        private static extern uint midiInClose(
            [MarshalAs( UnmanagedType.SysUInt )] IntPtr hMidiIn );

        [DllImport( "winmm.dll", CallingConvention = CallingConvention.StdCall,
            ExactSpelling = false, SetLastError = true )]
        [return: MarshalAs( UnmanagedType.U4 )]
        private static extern uint midiOutShortMsg(
            [MarshalAs( UnmanagedType.SysUInt )] IntPtr hMidiOut,
            [MarshalAs( UnmanagedType.U4 )] uint dwMsg );

        [DllImport( "winmm.dll", CallingConvention = CallingConvention.StdCall,
            ExactSpelling = false, SetLastError = true )]
        [return: MarshalAs( UnmanagedType.U4 )]
        private static extern uint midiOutLongMsg(
            [MarshalAs( UnmanagedType.SysUInt )] IntPtr hMidiOut,
            [MarshalAs( UnmanagedType.SysUInt )] IntPtr lpMidiOutHdr,
            [MarshalAs( UnmanagedType.U4 )] uint uSize );

        /// <summary>
        /// The struct is marshaled by ref, so flags the driver sets on the copy come back into the
        /// caller's header.
        /// </summary>
        [DllImport( "winmm.dll", CallingConvention = CallingConvention.StdCall,
            ExactSpelling = false, SetLastError = true )]
        [return: MarshalAs( UnmanagedType.U4 )]
        private static extern uint midiOutPrepareHeader(
            [MarshalAs( UnmanagedType.SysUInt )] IntPtr hMidiOut,
            ref MIDIHDR lpMidiOutHdr,
            [MarshalAs( UnmanagedType.U4 )] uint uSize );

        [DllImport( "winmm.dll", CallingConvention = CallingConvention.StdCall,
            ExactSpelling = false, SetLastError = true )]
        [return: MarshalAs( UnmanagedType.U4 )]
        private static extern uint midiOutUnprepareHeader(
            [MarshalAs( UnmanagedType.SysUInt )] IntPtr hMidiOut,
            [MarshalAs( UnmanagedType.SysUInt )] IntPtr lpMidiOutHdr,
            [MarshalAs( UnmanagedType.U4 )] uint uSize );

        /// <summary>
        /// Takes the unmanaged header copy from midiHdrToIntPtr, which must stay allocated until
        /// the header is unprepared.
        /// </summary>
        [DllImport( "winmm.dll", CallingConvention = CallingConvention.StdCall,
            ExactSpelling = false, SetLastError = true )]
        [return: MarshalAs( UnmanagedType.U4 )]
        private static extern uint midiInAddBuffer(
            [MarshalAs( UnmanagedType.SysUInt )] IntPtr hMidiIn,
            [MarshalAs( UnmanagedType.SysUInt )] IntPtr lpMidiInHdr,
            [MarshalAs( UnmanagedType.U4 )] uint uSize );

        [DllImport( "winmm.dll", CallingConvention = CallingConvention.StdCall,
            ExactSpelling = false, SetLastError = true )]
        [return: MarshalAs( UnmanagedType.U4 )]
        private static extern uint midiInPrepareHeader(
            [MarshalAs( UnmanagedType.SysUInt )] IntPtr hMidiIn,
            ref MIDIHDR lpMidiInHdr,
            [MarshalAs( UnmanagedType.U4 )] uint uSize );

        [DllImport( "winmm.dll", CallingConvention = CallingConvention.StdCall,
            ExactSpelling = false, SetLastError = true )]
        [return: MarshalAs( UnmanagedType.U4 )]
        private static extern uint midiInUnprepareHeader(
            [MarshalAs( UnmanagedType.SysUInt )] IntPtr hMidiIn,
            [MarshalAs( UnmanagedType.SysUInt )] IntPtr lpMidiInHdr,
            [MarshalAs( UnmanagedType.U4 )] uint uSize );

        //---------------------------------
        //  member variable
        //---------------------------------

        private byte[]    midiInBuffer = new byte[BUFSIZE];
        /// <summary>
        /// Allocated in midiInPrepareHeaderWithAddBuffer and freed only in midiInUnprepareHeader;
        /// the re-prepare path reuses it.
        /// </summary>
        private GCHandle  midiInBufferHandle; // pins midiInBuffer while the driver holds it
        private IntPtr    midiInHeader = IntPtr.Zero; // MIDIHDR given to the driver
        private IntPtr    hMidiOut = IntPtr.Zero; // MIDIOUT HANDLE
        private IntPtr    hMidiIn = IntPtr.Zero; // MIDIIN HANDLE
        /// <summary>
        /// Kept alive for as long as the input port is open; see MidiInDeviceOpen.
        /// </summary>
        private CallBackDelegate callback = null;

        //---------------------------------
        //  member function
        //---------------------------------

        public MidiAPI()
        {
            hMidiOut = IntPtr.Zero;
            hMidiIn = IntPtr.Zero;
            callback = null;
        }

        // Get MIDI IO Device Count

        public int MidiOutDeviceNumber()
        {
            // Valid device ids for the open and query methods run from 0 to this count minus one.
            return (int)midiOutGetNumDevs();
        }

        public int MidiInDeviceNumber()
        {
            return (int)midiInGetNumDevs();
        }

        /// <summary>
        /// Each accessor here makes a fresh driver query, so reading a name and a maker id for one
        /// device queries it twice.
        /// </summary>
        public string MidiOutDeviceName( int id )
        {
            return MidiOutGetPortInfomation( id ).szPname;
        }

        public string MidiInDeviceName( int id )
        {
            return MidiInGetPortInfomation( id ).szPname;
        }

        public uint MidiOutMakerId( int id )
        {
            return MidiOutGetPortInfomation( id ).wMid;
        }

        public uint MidiInMakerId( int id )
        {
            return MidiInGetPortInfomation( id ).wMid;
        }

        public uint MidiOutProductId( int id )
        {
            return MidiOutGetPortInfomation( id ).wPid;
        }

        public uint MidiInProductId( int id )
        {
            return MidiInGetPortInfomation( id ).wPid;
        }

        public uint MidiOutDriverVersion( int id )
        {
            return MidiOutGetPortInfomation( id ).vDriverVersion;
        }

        public uint MidiInDriverVersion( int id)
        {
            return MidiInGetPortInfomation( id ).vDriverVersion;
        }

        // Midi Out Device Open/Reset/Close

        public uint MidiOutDeviceOpen( int id )
        {
            // Cleared first so the field holds only what midiOutOpen writes back.
            hMidiOut = IntPtr.Zero;
            // No callback is registered, so no completion message ever arrives; SendLongMessage
            // learns completion by polling header flags instead.
            return midiOutOpen(
                ref hMidiOut,
                (uint)id,
                null,
                0,
                CALLBACK_NULL
            );
        }

        /// <summary>
        /// The delegate receives every MIM_* message for the port; dwInstance is always zero
        /// because IntPtr.Zero is passed here.
        /// </summary>
        public uint MidiInDeviceOpen( int id, CallBackDelegate CallBack )
        {
            hMidiIn = IntPtr.Zero;
            // Stored in the field; passing only the function pointer would let the delegate be
            // collected while the port is still open.
            callback = CallBack;
            return midiInOpen(
                ref hMidiIn,
                (uint)id,
                Marshal.GetFunctionPointerForDelegate( callback ),
                IntPtr.Zero,
                CALLBACK_FUNCTION
            );
        }

        public uint MidiOutDeviceReset()
        {
            return midiOutReset( hMidiOut );
        }

        public uint MidiInDeviceReset()
        {
            return midiInReset( hMidiIn );
        }

        public uint MidiOutDeviceClose()
        {
            return midiOutClose( hMidiOut );
        }

        public uint MidiInDeviceClose()
        {
            return midiInClose( hMidiIn );
        }

        // Midi Out Message

        public void SendShortMessage( byte status, byte d2nd, byte d3rd )
        {
            // Packs status into the low byte and the data bytes above it: status 0x90, d2nd 0x3C,
            // d3rd 0x40 build 0x40, 0x4000, 0x403C, 0x403C00 and finally 0x403C90.
            uint val = d3rd;
            val <<= 8;
            val += d2nd;
            val <<= 8;
            val += status;

            // The return code is not passed back; the caller cannot see whether the send
            // succeeded.
            midiOutShortMsg(
                hMidiOut,
                val
            );
        }

        public void SendLongMessage( byte[] message )
        {
            // Messages of BUFSIZE bytes or more are dropped silently: 65535 bytes is sent, 65536
            // is not.
            if( BUFSIZE <= message.Length )return;

            // The same size is passed to prepare, send and unprepare, which all take the header
            // size.
            uint size = (uint)Marshal.SizeOf( typeof( MIDIHDR ) );
            MIDIHDR header = new MIDIHDR();
            header.dwReserved = new IntPtr[RESERVEDLEN];
            // Pinned so lpData stays valid while the driver reads the bytes; released in finally
            // whatever the outcome.
            GCHandle dataHandle = GCHandle.Alloc( message, GCHandleType.Pinned );
            IntPtr headerPtr = IntPtr.Zero;
            try
            {
                header.lpData = dataHandle.AddrOfPinnedObject();
                header.dwBufferLength = (uint)message.Length;
                // Flags start clear so the prepared and done bits tested later come only from the
                // driver.
                header.dwFlags = 0;

                uint res = midiOutPrepareHeader( hMidiOut, ref header, size );
                // A failed prepare, as with no port open, never sets the prepared flag.
                if( MMSYSERR_NOERROR != res )return;

                // waiting for preparing
                while( ( header.dwFlags & MHDR_PREPARED ) != MHDR_PREPARED )
                {
                    System.Threading.Thread.Sleep( 1 ); // 1ms-sleep
                }

                // The driver marks the header DONE after the call has returned, so it is given a
                // copy in unmanaged memory that stays put until then, and the flags are read there.
                headerPtr = midiHdrToIntPtr( header );
                // Returns once the message is queued; completion is signaled only through the DONE
                // bit in the unmanaged copy.
                res = midiOutLongMsg( hMidiOut, headerPtr, size );

                // waiting for sending; a header the driver refused is never marked DONE
                while( MMSYSERR_NOERROR == res && ( Marshal.ReadInt32( headerPtr,
                    Marshal.OffsetOf( typeof( MIDIHDR ), "dwFlags" ).ToInt32() ) & MHDR_DONE ) != MHDR_DONE )
                {
                    System.Threading.Thread.Sleep( 1 ); // 1ms-sleep
                }

                // Unprepares the same unmanaged copy that was sent, not the managed header.
                midiOutUnprepareHeader( hMidiOut, headerPtr, size );
            }
            finally
            {
                // When prepare failed headerPtr is still zero, which FreeHGlobal ignores.
                Marshal.FreeHGlobal( headerPtr );
                dataHandle.Free();
            }
        }

        /// <summary>
        /// Splits a packed MIM_DATA value into its bytes, low byte first, using the status byte to
        /// choose a length of 1, 2 or 3.
        /// </summary>
        public byte[] GetByteShortMsg( uint dwParam )
        {
            uint size;
            // The high nibble picks the message type; the full byte is needed only for the 0xF0
            // system range.
            byte st = (byte)( dwParam & 0xF0 );
            byte status = (byte)dwParam;

            // A 0xF0..0xFF status is a single byte, but for MTC quarter frame (F1) and song select
            // (F3) with one data byte, and song position (F2) with two.
            if( ( 0xF0 == st ) && ( ( status < 0xF1 ) || ( 0xF3 < status ) ) ) // EndOfMessage
            {
                // For example 0xF8 has st 0xF0 and lies above 0xF3, so one byte is returned.
                size = 1;
            }
            else if( ( 0xC0 == st ) || ( 0xD0 == st ) || ( 0xF1 == status ) || ( 0xF3 == status ) ) // 2 Byte Message
            {
                // Program change and channel pressure take one data byte: 0x05C2 gives st 0xC0 and
                // returns { 0xC2, 0x05 }.
                size = 2;
            }
            else
            {
                // Everything else, including note messages and song position 0xF2, takes two data
                // bytes: 0x403C90 returns { 0x90, 0x3C, 0x40 }.
                size = 3;
            }

            byte[] ret = new byte[ size ];
            for( int id = 0; id < size; id++ )
            {
                ret[ id ] = (byte)( ( dwParam >> ( id * 8 ) ) & 0xFF );
            }
            return ret;
        }

        public byte[] GetByteLongMsg( IntPtr dwParam )
        {
            // dwParam has to be the MIDIHDR address from MIM_LONGDATA.
            MIDIHDR mhdr = (MIDIHDR)Marshal.PtrToStructure(
                dwParam,
                typeof( MIDIHDR )
            );

            // For a header from this class, lpData points to the pinned midiInBuffer and this
            // count is at most BUFSIZE.
            uint dlen = mhdr.dwBytesRecorded;

            // Callers must handle null, returned for a buffer that came back empty.
            if( 0 == dlen )return null;
            
            byte[] tmp = new byte[ dlen ]; 
            for( int id = 0; id < dlen; id++ )
            {   
                // The bytes are copied out so they survive midiInRePrepareHeaderWithAddBuffer
                // handing the same buffer back to the driver.
                tmp[ id ] = Marshal.ReadByte( mhdr.lpData, id );
            }

            return tmp;
        }

        // Midi In Prepare/Unprepare/RePrepare

        public uint midiInPrepareHeaderWithAddBuffer()
        {
            // Call order: MidiInDeviceOpen, then this once, then
            // midiInRePrepareHeaderWithAddBuffer after reading each MIM_LONGDATA buffer, then
            // midiInUnprepareHeader before MidiInDeviceClose.
            uint res;
            IntPtr handler = hMidiIn;
            int size = Marshal.SizeOf( typeof( MIDIHDR ) );
            MIDIHDR header = new MIDIHDR();
            header.dwReserved = new IntPtr[ RESERVEDLEN ];
            // The pin is held until midiInUnprepareHeader, as the driver holds lpData for incoming
            // data until then.
            midiInBufferHandle = GCHandle.Alloc( midiInBuffer, GCHandleType.Pinned );
            res = _midiInPrepareHeaderWithAddBuffer( handler, ref header, size, midiInBufferHandle );
            // start to response for MIDI in message
            midiInStart( handler );
            return res;
        }

        public uint midiInRePrepareHeaderWithAddBuffer()
        {
            // Must run after GetByteLongMsg has copied the data, since the same buffer is queued
            // again and will be overwritten.
            uint res;
            IntPtr handler = hMidiIn;
            int size = Marshal.SizeOf( typeof( MIDIHDR ) );
            MIDIHDR header = new MIDIHDR();
            header.dwReserved = new IntPtr[ RESERVEDLEN ];
            // release current: the header the driver handed back
            res = midiInUnprepareHeader( handler, midiInHeader, (uint)size );
            // On failure the old header copy stays allocated and in midiInHeader, so the call can
            // be retried.
            if( MMSYSERR_NOERROR != res )return res;
            // Freed only after the driver has released it, then replaced by a fresh copy in the
            // helper.
            Marshal.FreeHGlobal( midiInHeader );
            midiInHeader = IntPtr.Zero;
            // midiInBuffer is still pinned from midiInPrepareHeaderWithAddBuffer.
            res = _midiInPrepareHeaderWithAddBuffer( handler, ref header, size, midiInBufferHandle );
            return res;
        }

        public uint midiInUnprepareHeader()
        {
            uint res;
            IntPtr handler = hMidiIn;

            // Each step must succeed before the next; an early return leaves the header allocated
            // and the buffer pinned.
            res = midiInStop( handler );
            if( MMSYSERR_NOERROR != res )return res;
            // midiInReset returns the pending buffer to the application so the unprepare that
            // follows can succeed.
            res = midiInReset( handler );
            if( MMSYSERR_NOERROR != res )return res;
            res = midiInUnprepareHeader(
                handler,
                midiInHeader,
                (uint)Marshal.SizeOf( typeof( MIDIHDR ) )
                );
            if( MMSYSERR_NOERROR != res )return res;
            // The driver is done with the header and the buffer.
            Marshal.FreeHGlobal( midiInHeader );
            midiInHeader = IntPtr.Zero;
            // The pin taken in midiInPrepareHeaderWithAddBuffer is released last, once the driver
            // holds no pointer into midiInBuffer.
            midiInBufferHandle.Free();
            return res;
        }

        /// <summary>
        /// Shared by the first prepare and the re-prepare paths: points the header at the pinned
        /// buffer, prepares it, copies it to unmanaged memory and queues that copy.
        /// </summary>
        private uint _midiInPrepareHeaderWithAddBuffer(
            IntPtr handler,
            ref MIDIHDR header,
            int size,
            GCHandle dataHandle
        )
        {
            uint res;

            // clear header
            MidiHeaderClear( header );

            // prepare header
            header.lpData = dataHandle.AddrOfPinnedObject();
            // The full 65536-byte buffer is offered, so a single long message of up to that size
            // fits.
            header.dwBufferLength = BUFSIZE;
            // Prepare
            res = midiInPrepareHeader(
                handler,
                ref header,
                (uint)size
                );
            // On failure midiInHeader is left unchanged and nothing is queued.
            if( MMSYSERR_NOERROR != res )return res;

            // AddBuffer
            while( ( header.dwFlags & MHDR_PREPARED ) != MHDR_PREPARED )
            {
                System.Threading.Thread.Sleep( 1 ); // 1ms
            }

            // The driver is given a copy of the header in unmanaged memory, because the managed
            // struct could move; that copy is freed once it is unprepared.
            midiInHeader = midiHdrToIntPtr( header );
            // The result is returned as is; on failure the unmanaged copy remains in midiInHeader.
            res = midiInAddBuffer(
                handler,
                midiInHeader,
                (uint)size
                );

            return res;
        }

        //---------------------------------
        //  Member Functions
        //---------------------------------

        // Midi In IO Port List

        private MIDIOUTCAPS MidiOutGetPortInfomation( int id )
        {
            // A pinned byte array of the struct's marshaled size serves as the native buffer;
            // PtrToStructure then converts it, so the array can be unpinned straight after.
            GCHandle handle = GCHandle.Alloc(
                new byte[ Marshal.SizeOf( typeof( MIDIOUTCAPS ) ) ],
                GCHandleType.Pinned
            );
            IntPtr ptr = handle.AddrOfPinnedObject();

            midiOutGetDevCaps(
                (uint)id,
                ptr,
                (uint)Marshal.SizeOf( typeof( MIDIOUTCAPS ) )
            );

            MIDIOUTCAPS ret = (MIDIOUTCAPS)Marshal.PtrToStructure(
                ptr,
                typeof( MIDIOUTCAPS ) );

            // The struct returned owns its own string, so freeing the pinned array is safe once
            // the copy is made.
            handle.Free();

            return ret;
        }

        private MIDIINCAPS MidiInGetPortInfomation( int id )
        {
            // Same pattern as the output query, sized for the 76-byte MIDIINCAPS.
            GCHandle handle = GCHandle.Alloc(
                new byte[ Marshal.SizeOf( typeof( MIDIINCAPS ) ) ],
                GCHandleType.Pinned
                );
            IntPtr ptr = handle.AddrOfPinnedObject();

            midiInGetDevCaps(
                (uint)id,
                ptr,
                (uint)Marshal.SizeOf( typeof( MIDIINCAPS ) )
                );

            MIDIINCAPS ret = (MIDIINCAPS)Marshal.PtrToStructure(
                ptr,
                typeof( MIDIINCAPS ) );

            handle.Free();

            return ret;
        }

        // header management

        private void MidiHeaderClear( MIDIHDR header )
        {
            header.lpData = IntPtr.Zero;
            header.dwBufferLength = 0;
            header.dwBytesRecorded = 0;
            header.dwUser = IntPtr.Zero;
            header.dwFlags = 0;
            header.lpNext = 0;
            header.reserved = 0;
            header.dwOffset = 0;
            for( int id = 0; id < RESERVEDLEN; id++ )
            {
                header.dwReserved[ id ] = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Returns a new unmanaged copy of the header that the caller owns and must release with
        /// FreeHGlobal.
        /// </summary>
        private IntPtr midiHdrToIntPtr( MIDIHDR header )
        {
            IntPtr headerPtr = Marshal.AllocHGlobal( Marshal.SizeOf( typeof( MIDIHDR ) ) );
            try
            {
                // False because the block is fresh and holds no earlier structure whose references
                // would need releasing.
                Marshal.StructureToPtr( header, headerPtr, false );
            }
            catch( Exception )
            {
                // Frees the block before rethrowing, for example when dwReserved does not hold
                // RESERVEDLEN entries.
                Marshal.FreeHGlobal( headerPtr );
                throw;
            }
            return headerPtr;
        }
    }
}
