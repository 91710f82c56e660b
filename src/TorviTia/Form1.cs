/*
 * Plays a Standard MIDI File, optionally wrapped in a RIFF RMID chunk, to a chosen MIDI output
 * device from a Windows Forms window, timed by a 1 ms winmm multimedia timer. The constructor
 * lists the output devices, and the combo selection opens one. The file button reads the whole
 * file into SMF, SmfPlaySet checks the headers and finds where each track starts and how many
 * ticks it lasts, and ResetSequece rewinds every track and preloads its first event. Update starts
 * a periodic timer whose callback enters a critical section and marshals SmfPlayProc onto the UI
 * thread; each tick turns elapsed time into ticks from the current tempo and sends every event
 * that has fallen due. The sTrk cursors, the tempo fields and the clock accumulators are shared
 * state that the handlers and the tick read and write on the UI thread.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;

namespace TorviTia
{
    public class Form1 : System.Windows.Forms.Form
    {
        // Clock enentHandler 関数の宣言
        private delegate void TimerEventHandler(uint id, uint msg, ref uint userCtx, uint rsv1, uint rsv2);

        // dll関数の宣言
        [DllImport("winmm.dll", SetLastError = true)]
        private static extern uint timeSetEvent(uint msDelay, uint msResolution, TimerEventHandler handler, ref uint userCtx, uint eventType);

        [DllImport("winmm.dll", SetLastError = true)]
        private static extern uint timeKillEvent(uint timerEventId);

        /// <summary>
        /// Raises the system timer resolution. It must be paired with timeEndPeriod using the same
        /// value, which StartTimer and StopTimer do through timer_interval.
        /// </summary>
        [DllImport("winmm.dll")]
        public static extern uint timeBeginPeriod(uint uMilliseconds);

        [DllImport("winmm.dll")]
        public static extern uint timeEndPeriod(uint uMilliseconds);

        // マクロ記号の定義
        private const int TIMERR_BASE = 96;
        private const int TIMERR_NOERROR = (0);
        /// <summary>
        /// TIMERR_NOERROR is the result StartTimer requires from timeBeginPeriod before it creates
        /// any timer.
        /// </summary>
        private const int TIMERR_NOCANDO = (TIMERR_BASE + 1);
        private const int TIMERR_STRUCT = (TIMERR_BASE + 33);

        private const uint TIME_ONESHOT = 0;
        /// <summary>
        /// TIME_PERIODIC makes the callback repeat every timer_interval ms until timeKillEvent is
        /// called, rather than firing once.
        /// </summary>
        private const uint TIME_PERIODIC = 1;
        private const uint TIME_CALLBACK_FUNCTION = 0x0000;
        private const uint TIME_CALLBACK_EVENT_SET = 0x0010;
        private const uint TIME_CALLBACK_EVENT_PULSE = 0x0020;

        // MIDI入出力用グローバル変数
        private int nMidiInDevice;
        /// <summary>
        /// Count of every output device the wrapper reports. OnMidiOutSelChanged scans this whole
        /// range to turn a listed name back into a device index.
        /// </summary>
        private int nMidiOutDevice;
        /// <summary>
        /// Number of devices actually listed in the combo box, which leaves out the one name the
        /// constructor filters. It is also the next free slot in MidiOutSelDeviceName.
        /// </summary>
        private int nMidiOutSelDevice;
        private int iMidiInDevice;
        /// <summary>
        /// Device index passed to the open call. The value 255 marks that no device is resolved,
        /// and OnFileSelClick refuses to load a file while it holds that value.
        /// </summary>
        private int iMidiOutDevice;
        private int iMidiOutSelDevice;
        private string MidiInDeviceName;
        private string MidiOutDeviceName;
        /// <summary>
        /// Names in the same order as the combo box entries, so the combo's SelectedIndex indexes
        /// this array directly even though device indices differ.
        /// </summary>
        private string[] MidiOutSelDeviceName;

        // 演奏用グローバル変数
        private Boolean bPlaying;                       // 演奏中にtrue
        /// <summary>
        /// The whole file as read from disk. Every cursor in sTrk is an absolute index into this
        /// array.
        /// </summary>
        private byte[] SMF;                             // SMF用配列
        /// <summary>
        /// Largest end-of-track tick found by SmfPlaySet. For tracks ending at 1920 and 3840 ticks
        /// it becomes 3840, and nTotalClock is capped at it.
        /// </summary>
        private uint tTotalClock;                       // 曲の総クロック数
        private uint nTotalClock;                       // 曲の再生経過クロック数
        /// <summary>
        /// Increased by one on each timer tick, so with a 1 ms interval it counts milliseconds
        /// played for the time display.
        /// </summary>
        private uint mScount;                           // 曲の再生経過ミリ秒
        private uint SmfSize;                           // SMFのサイズ
        private uint HeaderSize;                        // ヘッダサイズ
        private uint uS_PQN;                            // 四分音符当たりのμ秒数
        /// <summary>
        /// Whole part of PlayTempo × SmfDivision / 60000, which is the number of ticks per
        /// millisecond.
        /// </summary>
        private uint TicksPTM;                          // 1ms 当たりのクロック数
        /// <summary>
        /// Remainder of PlayTempo × SmfDivision modulo 60000. It is added to SeqClock_sub on each
        /// tick so fractional ticks are not lost.
        /// </summary>
        private uint TicksPTM_sub;                      // 1/1000ms 当たりのクロック数
        private int SeqClock;                           // 演奏クロック
        /// <summary>
        /// Carries fractional ticks, held in units of 1/60000 tick; whenever it reaches 60000 a
        /// whole tick moves into SeqClock.
        /// </summary>
        private int SeqClock_sub;                       // 演奏クロックの小数点以下 1/1000
        private ushort SmfDivision;                     // SMF分割数
        private ushort SmfFormat;                       // SMF形式
        private ushort SmfTracks;                       // SMFトラック数
        /// <summary>
        /// Tempo in beats per minute from the file's tempo events. It starts at 120 and is clamped
        /// to 10–400.
        /// </summary>
        private short SmfTempo;                         // SMFのテンポ
        private short PlayTempo;                        // 演奏テンポ
        /// <summary>
        /// User offset added to SmfTempo. CalcClockStep rewrites it so that SmfTempo + RelTempo
        /// stays within 10–400.
        /// </summary>
        private short RelTempo;                         // 相対テンポ

        private uint Bpm_B;                             // 拍子分子
        private uint Bpm_M;                             // 拍子分母
        private uint BarMax;                            // 小節数
        private uint bClock;                            // 拍クロック
        private uint BeatMax;                           // 拍数
        /// <summary>
        /// Ticks per beat derived from the time signature denominator. ResetSequece starts it at
        /// SmfDivision, one quarter note.
        /// </summary>
        private uint ClockMax;                          // クロック数

        //------------------------------------------------------------------------------------
        // 構造体
        //------------------------------------------------------------------------------------
        // トラック用
        // nptr はトラック開始位置を始点としたオフセットで開始位置は 0 
        private struct SmfTrack
        {
            /// <summary>
            /// Read cursor, an absolute index into SMF. After the track is scanned it points just
            /// past the end-of-track event, which is where the next track's header begins.
            /// </summary>
            public uint nptr;               // トラックの終点(次のトラックの開始場所)
            /// <summary>
            /// Length field from the MTrk header. It is read but not used to find the next track;
            /// the scan to end-of-track finds it instead.
            /// </summary>
            public uint tsize;              // トラックサイズ
            /// <summary>
            /// Index of the first delta time in the track. ResetSequece rewinds nptr to it, and
            /// CalcPlayedBytes measures progress from it.
            /// </summary>
            public uint tptr;               // トラックの開始点
            public uint status;             // ステータスバイト
            public uint d1;                 // データ1バイト
            public uint d2;                 // データ2バイト
            /// <summary>
            /// Ticks left until the current event falls due. It goes down on each tick and may turn
            /// negative, and that lateness carries into the next event because ReadEvent adds each
            /// new delta to it.
            /// </summary>
            public int d_time;              // １つ前のイベントからの差分時間
            /// <summary>
            /// Last channel status seen. Zero means none yet, and then a data byte in the status
            /// position makes ReadEvent return false.
            /// </summary>
            public uint rsb;                // ランニングステータスバイト
            /// <summary>
            /// For meta and SysEx events this is the payload length; for channel messages it is 3
            /// or 2, counting the status byte.
            /// </summary>
            public uint sz;                 // イベントのサイズ
            public uint tclock;             // 現在のクロックポインタ
            /// <summary>
            /// Bit 0x80 is set while the track plays. SmfPlayProc touches only tracks with this bit
            /// set and ends playback once none has it.
            /// </summary>
            public uint tflag;              // 演奏終了したらクリア
        }
        /// <summary>
        /// The 33 slots match the limit of 33 that SmfPlaySet enforces on SmfTracks.
        /// </summary>
        private SmfTrack[] sTrk;            // 今回はスコア(演奏)トラック以外を想定していないので FF2F nn が来るまで演奏する

        // critical_section 構造体
        [StructLayout(LayoutKind.Sequential)]
        public struct CRITICAL_SECTION
        {
            public IntPtr DebugInfo;
            public long LockCount;
            public long RecursionCount;
            public uint OwningThread;
            public uint LockSemaphore;
            public int Reserved;
        }

        //------------------------------------------------------------------------------------
        // コンストラクタ
        //------------------------------------------------------------------------------------
        public Form1()
        {
            // The controls must exist before the device list fills the combo box below.
            InitializeComponent();          // 画面の初期化

            nMidiInDevice = Midi.MidiInDeviceNumber();      // 使用可能な入力デバイスの数
            nMidiOutDevice = Midi.MidiOutDeviceNumber();    // 使用可能な出力デバイスの数
            // Has room for 32 names; a slot is filled only for each device that passes the name
            // filter.
            MidiOutSelDeviceName = new string[32];

            iMidiOutSelDevice = 0;
            nMidiOutSelDevice = 0;
            // Enumerates every output device and lists all but the one whose name equals the fixed
            // string. The listed numbers start at 1, but the array index starts at 0 so it matches
            // the combo index.
            for (int i = 0; i < nMidiOutDevice; i++)           
            {
                MidiOutDeviceName = Midi.MidiOutDeviceName(i);
                if (MidiOutDeviceName != "Microsoft GS Wavetable Synth")
                {
                    MidiOutSelDeviceName[nMidiOutSelDevice] = MidiOutDeviceName;
                    nMidiOutSelDevice++;
                    midiOutDevice.Items.Add(" " + nMidiOutSelDevice + ": [ " + MidiOutDeviceName + " ]");
                }
            }

            if (nMidiOutSelDevice > 0)
            {
                // Setting the first selection raises SelectedIndexChanged, so OnMidiOutSelChanged
                // resolves and opens this device during construction.
                midiOutDevice.SelectedIndex = iMidiOutSelDevice;    // リストボックスの初期選択
            }
            else
            {
                // With no listable device the constructor returns early, so the timer delegate,
                // the critical section and sTrk are never set up; 255 makes OnFileSelClick refuse
                // to load a file.
                iMidiOutDevice = 255;
                MessageBox.Show("Please connect a MIDI OUT device before launching this app.", "Caution", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Storing the delegate in a field keeps one instance alive to pass to every
            // timeSetEvent call.
            teh = TimerProc;
            // Initialized once, so every tick locks the same critical section.
            InitializeCriticalSection(out CriticalSection);
            sTrk = new SmfTrack[33];
            FileNameBox.Text = "Click the [FileSelect] button to select a file.";

            // バーの初期化
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            Progress.Minimum = 0;
            Progress.Maximum = 100;
            Progress.Value = 0;

            // A default tempo comes before the first step calculation. SmfDivision is still 0
            // here, so both step values come out as 0 until a file is loaded.
            SmfTempo = 120;
            bPlaying = false;

            CalcClockStep();                        // クロックステップ計算	
        }

        /// <summary>
        /// [FileSelect]ボタンクリック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFileSelClick(object sender, EventArgs e)
        {
            // A device index is needed before any file can be loaded.
            if (iMidiOutDevice == 255)
            {
                MessageBox.Show("Connect and select a MIDI OUT device before launching this app.", "Caution", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Only .dat files are offered, though their content is parsed as a MIDI file.
            FileSelDialog.Filter = "UpdateFile (*.dat)|*.dat";

            if (FileSelDialog.ShowDialog() == DialogResult.OK)
            {
                this.FileNameBox.Text = "<< " + FileSelDialog.SafeFileName + " >>"; // フォルダを除いたファイル名を表示
                
                Stream myStream = FileSelDialog.OpenFile();

                if (myStream != null)
                {
                    // The whole file is read into one array with a single Read, sized from the
                    // stream length.
                    SmfSize = (uint)myStream.Length;        // ファイルサイズ取り出し
                    SMF = new byte[SmfSize];
                    myStream.Read(SMF, 0, (int)SmfSize);    // SMFをバイナリでSMF配列に読み込み 
                    myStream.Close();

                    // 0 is success. 1 means a bad header or length, or a file that ends before its
                    // last track does, 3 a format above 1, 4 too many tracks, and 17 a missing "MTrk".
                    int result;
                    // SmfPlaySet indexes SMF with no bounds checks, so a file cut short throws
                    // here and is reported as result 1.
                    try
                    {
                        result = SmfPlaySet();
                    }
                    catch (IndexOutOfRangeException)
                    {
                        result = 1;
                    }
                    if (result == 0)                  // SMFの演奏アドレス設定
                    {
                        // Only a successful parse leads to rewinding the tracks and enabling
                        // Update, which needs the track start positions.
                        ResetSequece();                     // シーケンサ変数の初期化
                        LocationBox.Text = "Click the [Update] button to start updating.";
                        PLAY.Enabled = true;
                    }
                    else
                    {
                        LocationBox.Text = "Cant play this SMF !";
                        PLAY.Enabled = false;
                    }
                }
                else
                {
                    LocationBox.Text = "Open file error !";
                    PLAY.Enabled = false;
                }

                Progress.Value = 0;
            }
        }

        //------------------------------------------------------------------------------------
        //  SMFの演奏のための設定SMF演奏中用セット
        //------------------------------------------------------------------------------------
        private int SmfPlaySet()
        {

            // Header cursor. It starts at 0, or after the 20-byte RIFF wrapper when the file
            // begins with 'R'.
            uint pntr = 0;

            int trk;

            // "RIFF"ヘッダ部の処理
            if (SMF[pntr] == (byte)'R')
            {
                // The 'R' was already matched, so the cursor moves past it before "IFF" is
                // checked.
                pntr++;
                if (SMF[pntr++] != (byte)'I')
                {
                    return (1);
                }

                if (SMF[pntr++] != (byte)'F')
                {
                    return (1);
                }

                if (SMF[pntr++] != (byte)'F')
                {
                    return (1);
                }
                // Skips the 4-byte RIFF size that follows the "RIFF" tag.
                pntr += 4;

                if (SMF[pntr++] != (byte)'R')
                {
                    return (1);
                }

                if (SMF[pntr++] != (byte)'M')
                {
                    return (1);
                }

                if (SMF[pntr++] != (byte)'I')
                {
                    return (1);
                }

                if (SMF[pntr++] != (byte)'D')
                {
                    return (1);
                }
                // Skips the 8 bytes after "RMID", which are the data chunk tag and its size, so
                // the cursor lands on "MThd".
                pntr += 8;
            }

            // MIDIヘッダ部("MThd"確認
            if (SMF[pntr++] != (byte)'M')
            {
                return (1);
            }

            if (SMF[pntr++] != (byte)'T')
            {
                return (1);
            }

            if (SMF[pntr++] != (byte)'h')
            {
                return (1);
            }

            if (SMF[pntr++] != (byte)'d')
            {
                return (1);
            }

            // SMFポインタ
            sTrk[0].nptr = pntr;
            // Read4Byte and Read2Byte read big-endian values and move sTrk[0].nptr forward, so
            // track 0's cursor is borrowed as the header cursor; a length of 00 00 00 06 reads as
            // 6.
            HeaderSize = Read4Byte(0);
            if (HeaderSize != 6)
            {
                return (1);
            }

            SmfFormat = Read2Byte(0);
            SmfTracks = Read2Byte(0);
            SmfDivision = Read2Byte(0);

            // Only formats 0 and 1 pass this check.
            if (SmfFormat > 1)
            {
                return (3);
            }

            // More tracks than the 33 slots of sTrk is rejected as result 4.
            if (SmfTracks > 33)
            {
                return (4);
            }

            // The cursor now sits after the 6-byte header body, on the first "MTrk".
            pntr = sTrk[0].nptr;

            // 各トラック毎の演奏位置と演奏終了位置を求める
            for (trk = 0; trk < SmfTracks; trk++)
            {
                if (SMF[pntr++] != (byte)'M')
                {
                    return (17);
                }

                if (SMF[pntr++] != (byte)'T')
                {
                    return (17);
                }

                if (SMF[pntr++] != (byte)'r')
                {
                    return (17);
                }

                if (SMF[pntr++] != (byte)'k')
                {
                    return (17);
                }

                // nptr points at the 4-byte length here; Read4Byte moves past it, so tptr lands on
                // the first delta time.
                sTrk[trk].nptr = pntr;  // 演奏位置開始アドレス
                sTrk[trk].tsize = Read4Byte(trk);
                sTrk[trk].tptr = sTrk[trk].nptr;

                sTrk[trk].tclock = 0;
                // Walks the whole track to its end-of-track event, leaving tclock as the track
                // length in ticks and nptr just past the end of the track.
                SkipTrackEvent(trk);

                // The next track header is searched from where the scan stopped, not from tptr +
                // tsize.
                pntr = sTrk[trk].nptr;

                if (tTotalClock < sTrk[trk].tclock)
                {
                    tTotalClock = sTrk[trk].tclock;
                }
            }



            return 0;

        }

        //------------------------------------------------------------------------------------
        // クロックステップ、テンポ設定 CalcClockStep()
        // 事前条件 テンポ、16分音符分解能
        // 事後条件 
        //------------------------------------------------------------------------------------
        private void CalcClockStep()
        {
            //----------------------------------------------------
            // 演奏用テンポ
            //----------------------------------------------------
            PlayTempo = (short)(SmfTempo + RelTempo);
            // Clamps the combined tempo to 10–400 BPM, and RelTempo is then recomputed so the
            // offset matches the clamped value.
            if (PlayTempo > 400)
            {
                PlayTempo = 400;
            }
            else if (PlayTempo < 10)
            {
                PlayTempo = 10;
            }
            RelTempo = (short)(PlayTempo - SmfTempo);

            //----------------------------------------------------
            // ms演算(整数演算)
            //----------------------------------------------------
            uint temp;                                  // 四分音符当たりのクロック数分子用

            // Tempo × division gives ticks per minute, and dividing by 60000 gives ticks per ms.
            // At 120 BPM and 480 division that is 57600, so TicksPTM is 0 and TicksPTM_sub is
            // 57600, or 0.96 ticks per ms.
            temp = (uint)(PlayTempo * SmfDivision);     // 四分音符クロック数
            TicksPTM_sub = temp % 60000;                // 60000で割った余り1ms以下を計算するため
            TicksPTM = temp / 60000;                    // 1ms 当たりのクロック数
        }

        //------------------------------------------------------------------------------------
        // onTimerTickFunction()
        // クロック処理、トラックごとの主な出来事(途中で終わることもある)
        //------------------------------------------------------------------------------------
        private void SmfPlayProc()
        {
            // Stays 1 only if no track is still active after this tick, and that is what triggers
            // the end-of-play teardown.
            int iFin = 1;                           // gStep()で演奏終了するとクリアされるフラグ

            // Ticks that arrive before bPlaying is set, or after a stop, do nothing.
            if (!bPlaying)              // 演奏中でなければ
            {
                return;
            }

            // Adds one millisecond's worth of ticks. With a remainder of 57600, the first tick
            // leaves 57600 in SeqClock_sub; the second makes it 115200, moves 1 tick into SeqClock
            // and keeps 55200.
            SeqClock += (int)TicksPTM;
            SeqClock_sub += (int)TicksPTM_sub;
            SeqClock += SeqClock_sub / 60000;
            SeqClock_sub %= 60000;

            // The ticks for this millisecond are taken out and SeqClock is cleared, so each tick
            // uses only its own step.
            int temp = SeqClock;
            SeqClock = 0;

            // トラック処理			
            mScount++;       // 経過時間計測
            // For each active track the elapsed ticks are taken off d_time, and events are played
            // while d_time is at or below zero. Each play reads the next event and adds its delta,
            // so the loop stops at the first event still in the future.
            for (int trk = 0; trk < SmfTracks; trk++)
            {
                if ((sTrk[trk].tflag & 0x00000080) == 0x00000080)
                {
                    sTrk[trk].d_time -= temp;
                    while (sTrk[trk].d_time <= 0)
                    {
                        // A false result means the track ended or hit a data byte with no running
                        // status, and this track is not handled further in this tick.
                        if (!SmfPlayEvent(trk))
                        {
                            break;
                        }
                    }

                    // A track that is still flagged keeps playback going.
                    if ((sTrk[trk].tflag & 0x00000080) == 0x00000080)
                    {
                        iFin = 0;
                    }

                }
            }

            // The tick total is capped at tTotalClock.
            nTotalClock += (uint)temp;
            if (nTotalClock > tTotalClock)
            {
                nTotalClock = tTotalClock;
            }

            // Minutes and seconds come from mScount in ms; bytes come from CalcPlayedBytes
            // measured against the file size.
            String strSMFinfo = string.Format("[{0,0:D4}m {1,0:D2}s]  [{2,0:D8} / {3,0:D8} bytes]", mScount / 1000 / 60, mScount / 1000 % 60, CalcPlayedBytes(), SmfSize);
            LocationBox.Text = strSMFinfo;

            // Integer percentage of the bytes read; 5000 of 20000 bytes gives 25.
            Progress.Value = (int)(100 * CalcPlayedBytes()) / (int)SmfSize;
            
            // 演奏終了処理
            if (iFin == 1)
            {
                // Same teardown as the Cancel button. It stops the timer, rewinds, silences the
                // device and restores the idle controls, and PLAY stays disabled until a file is
                // chosen again.
                PlayStop();
                bPlaying = false;
                ResetSequece();
                Progress.Value = 0;
                Midi.MidiOutDeviceReset();
                LocationBox.Text = "Update complete!";
                FileNameBox.Text = "Click the [FileSelect] button to select a file.";
                ControlBox = true;
                midiOutDevice.Enabled = true;
                PLAY.Enabled = false;
                PAUSE.Enabled = false;
                FileSel.Enabled = true;
            }

        }

        //------------------------------------------------------------------------------------
        // トラックの読み飛ばし
        //------------------------------------------------------------------------------------
        private void SkipTrackEvent(int trk)
        {
            // Used only for scanning. Nothing is sent, but tclock adds up every delta, so the
            // total length is known once the end-of-track event is reached.
            while (true)
            {
                // The return value is not checked here, so a data byte with no running status does
                // not stop the scan.
                ReadEvent(trk);           // 1回分読み込んで次のイベントの先頭へ移動

                // "FF 2F 00" 「トラック終端」メタイベント?
                if (sTrk[trk].status == 0xff && sTrk[trk].d1 == 0x2f)
                {
                    // The loop ends only at the end-of-track event. A track without one runs past
                    // the end of SMF, and the exception is caught in OnFileSelClick.
                    break;
                }

                // "F0"「システムエクスクルーシブ」SysExイベント or "FF"メタイベント
                if (sTrk[trk].status == 0xff || sTrk[trk].status == 0xf0 || sTrk[trk].status == 0xf7)
                {
                    // ReadEvent leaves the cursor at the start of a meta or SysEx payload, so the
                    // payload has to be skipped here; channel messages have already consumed their
                    // data bytes.
                    for (int i = 0; i < sTrk[trk].sz; i++)      // イベントのサイズ分空読み
                    {
                        sTrk[trk].nptr++;
                    }
                }
            }
        }


        //------------------------------------------------------------------------------------
        // イベントの演奏を行う
        //	演奏終了：false　それ以外：true
        //------------------------------------------------------------------------------------
        private Boolean SmfPlayEvent(int trk)
        {
            ulong value;
            uint temp;
            Byte[] SysExMessage;

            if (sTrk[trk].status == 0xff)                       /////////////////////////////// メタイベント
            {
                temp = sTrk[trk].d1;
                switch (temp)
                {
                    // Clearing tflag removes the track from further ticks. Returning false also
                    // ends the caller's loop, and no further event is read.
                    case 0x2f:                                  // "FF 2F 00" 「トラック終端」メタイベント
                        sTrk[trk].tflag = 0;                    // 演奏終了
                        return false;                           // この場合はイベント取り直しなしで抜ける

                    case 0x51:                                  // "FF 51 03 tttttt" テンポ設定変更メタイベント			
                        // The payload is three big-endian bytes of microseconds per quarter note.
                        // It is read in place, and the cursor moves later by sz.
                        value = SMF[sTrk[trk].nptr];
                        value <<= 8;
                        value += SMF[sTrk[trk].nptr + 1];
                        value <<= 8;
                        value += SMF[sTrk[trk].nptr + 2];
                        uS_PQN = (uint)value;
                        // Microseconds per quarter note become BPM: 500000 gives 120. The result
                        // is held to 10–400 before it sets SmfTempo.
                        value = 60000000 / value;
                        if (value >= 400)
                        {
                            value = 400;
                        }
                        else if (value < 10)
                        {
                            value = 10;
                        }
                        SmfTempo = (short)value;

                        // The step is recomputed with the new tempo plus the user offset, and it
                        // applies from the next tick.
                        CalcClockStep();	                    // クロックステップを再計算する
                        break;

                    case 0x58:	                                // "FF 58 04 nn dd cc bb" 拍子記号指定
                        // The numerator goes to Bpm_B and the denominator exponent to Bpm_M; both
                        // are read in place.
                        Bpm_B = SMF[sTrk[trk].nptr];            // 拍子データの取り出し 分子
                        Bpm_M = SMF[sTrk[trk].nptr + 1];        // 分母
                        if (bClock == 0)
                        {
                            BeatMax = Bpm_B;
                            // Bpm_M is the denominator as a power of two. Exponent 2, a quarter
                            // note, gives ClockMax = SmfDivision, exponent 3 gives half of it, and
                            // exponent 1, a half note, twice it.
                            ClockMax = (uint)(SmfDivision * 4) >> (int)Bpm_M;
                        }
                        break;

                    default:
                        break;

                }
                // The cursor moves past the payload of every meta event, including types not
                // handled above.
                sTrk[trk].nptr += sTrk[trk].sz;     // イベントのサイズ分移動

            }
            else if (sTrk[trk].status == 0xf0 || sTrk[trk].status == 0xf7)      ///// システムエクスクルーシブ イベント
            {
                // "f0 nn dddd.. f7"(nnはdのバイト数) 
                SysExMessage = new Byte[sTrk[trk].sz + 1];
                SysExMessage[0] = 0xf0;      // F0はこの後から送る。先頭に入れないとエラーになる
                // Copies sz payload bytes after a leading F0, so F0 and F7 events both go out with
                // F0 first, and the cursor ends after the payload.
                for (int i = 1; i <= sTrk[trk].sz; i++)
                {
                    SysExMessage[i] = SMF[sTrk[trk].nptr++];
                }
              
                Midi.SendLongMessage(SysExMessage);
            }
            else if(sTrk[trk].status < 0xf0)                                    ///// ショートメッセージ 
            {
                // Status already has running status applied; d2 is 0 for the two-byte program
                // change and channel pressure messages.
                Midi.SendShortMessage((Byte)sTrk[trk].status, (Byte)sTrk[trk].d1, (Byte)sTrk[trk].d2);
            }

            // A track whose flag is cleared stops here. Otherwise the next event is read so its
            // delta lands in d_time for the caller's loop.
            if ((sTrk[trk].tflag & 0x00000080) != 0x00000080)                   // 演奏終了していたら
            {
                return false;                                                   // falseで抜ける
            }
            else
            {
                return ReadEvent(trk);                                          // 演奏終了していないければイベント読み直し
            }
        }

        //------------------------------------------------------------------------------------
        // イベントデータを1つ読む(ここが終点にあたる)
        //------------------------------------------------------------------------------------
        private Boolean ReadEvent(int trk)
        {
            int temp;

            //----- デルタタイム取り出し
            temp = (int)ReadVariNum(trk);
            sTrk[trk].tclock += (uint)temp;     // 現在のクロックポインタを追加
            // Adding rather than assigning carries lateness forward. If d_time is -1 after a tick
            // and the next delta is 10, the event falls due after 9 more ticks.
            sTrk[trk].d_time += temp;           // 差分クロック

            //----- ステータスバイトを求める
            sTrk[trk].status = SMF[sTrk[trk].nptr++];

            // A byte below 0x80 is a data byte, which means running status: that byte becomes d1
            // and the saved status is reused.
            if (sTrk[trk].status < 0x80)    // 振り分け
            {
                // No status has been seen yet, so nothing can be decoded. status is left holding
                // the data byte.
                if (sTrk[trk].rsb == 0)
                {
                    return false;
                }
                sTrk[trk].d1 = sTrk[trk].status;        // 今回はdataを飛ばして、一つ前にロード時に取り出していたデータバイトを格納
                sTrk[trk].status = sTrk[trk].rsb;
            }
            else if (sTrk[trk].status < 0xf0)
            {
                sTrk[trk].d1 = SMF[sTrk[trk].nptr++];   // データ1バイト目を取り出し
            }

            //----- ステータスバイトがラン二ングステータス状態の場合
            if (sTrk[trk].status < 0xf0)
            {
                sTrk[trk].rsb = sTrk[trk].status;       // RSBを求める
                // Statuses 0x80–0xBF and 0xE0–0xEF take two data bytes; 0xC0–0xDF take one.
                if ((sTrk[trk].status < 0xc0) || (sTrk[trk].status >= 0xe0))
                {
                    sTrk[trk].d2 = SMF[sTrk[trk].nptr++];
                    sTrk[trk].sz = 3;
                }
                else
                {
                    sTrk[trk].d2 = 0;
                    sTrk[trk].sz = 2;
                }

            }
            else if (sTrk[trk].status == 0xf0)       // システムエクスクルーシヴ（１回目）データ長+データバイト
            {
                sTrk[trk].sz = ReadVariNum(trk);     // データ長を求める。nn=データバイト数→sz。演奏ポインタはデータバイトの先頭へ
            }
            else if (sTrk[trk].status == 0xf7)       // システムエクスクルーシヴ（２回目）データ長+データバイト
            {
                sTrk[trk].sz = ReadVariNum(trk);     // データ長を求める。nn=データバイト数→sz。演奏ポインタはデータバイトの先頭へ
            }
            else if (sTrk[trk].status == 0xff)           // メタイベント
            {
                sTrk[trk].d1 = SMF[sTrk[trk].nptr++];    // メタイベントのタイプを取り出し
                sTrk[trk].sz = ReadVariNum(trk);         // メタイベントの長さを読み込む
            }
            // Status bytes from F1 up, apart from F7 and FF, set no data or size here.
            return true;
        }

        //------------------------------------------------------------------------------------
        //----- 再生したバイト数を数える
        //------------------------------------------------------------------------------------
        private uint CalcPlayedBytes()
        {
            // 14 covers the MThd chunk: its 4-byte tag, its 4-byte length and its 6-byte body.
            uint temp = 14;

            for (int trk = 0; trk < SmfTracks; trk++)
            {
                // Each track adds its 8-byte MTrk header and the bytes read so far. A track 100
                // bytes in makes a one-track total of 122.
                temp += 8 + sTrk[trk].nptr - sTrk[trk].tptr;
            }

            return temp;
        }

        //------------------------------------------------------------------------------------
        // Read2Byte(int trk)	
        //------------------------------------------------------------------------------------
        private UInt16 Read2Byte(int trk)
        {
            // BigEndian対応
            return (UInt16)((SMF[sTrk[trk].nptr++] << 8) + (SMF[sTrk[trk].nptr++]));
        }

        //------------------------------------------------------------------------------------
        // Read4Byte(int trk)	
        //------------------------------------------------------------------------------------
        private UInt32 Read4Byte(int trk)
        {
            // BigEndian対応
            return (UInt32)((((((SMF[sTrk[trk].nptr++] << 8) + SMF[sTrk[trk].nptr++]) << 8) + SMF[sTrk[trk].nptr++] << 8) + SMF[sTrk[trk].nptr++]));
        }

        //------------------------------------------------------------------------------------
        // ReadVariNum(int trk)	
        //------------------------------------------------------------------------------------
        private UInt32 ReadVariNum(int trk)
        {
            UInt32 val;
            UInt32 x = 0;

            // Decodes a variable-length quantity of 7 bits per byte, with the high bit meaning
            // more bytes follow. 81 48 gives (1 << 7) + 0x48 = 200, and 00 gives 0.
            do
            {
                val = SMF[sTrk[trk].nptr++];
                x = (x << 7) + (val & 0x7f);
            }
            while (((val) & 0x80) != 0);

            return x;
        }


        /// <summary>
        /// MIDI OUTデバイス選択
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMidiOutSelChanged(object sender, EventArgs e)
        {
            // The current device is silenced and closed before another one is opened.
            Midi.MidiOutDeviceReset();
            Midi.MidiOutDeviceClose();
            iMidiOutSelDevice = midiOutDevice.SelectedIndex;
            MidiOutDeviceName = MidiOutSelDeviceName[iMidiOutSelDevice];
            // The combo index differs from the device index because one name is filtered out, so
            // every device is scanned again by name. With device 0 filtered and device 1 listed,
            // combo 0 resolves to device 1.
            iMidiOutDevice = 255;

            for (int i = 0; i < nMidiOutDevice; i++)
            {
                if (MidiOutDeviceName == Midi.MidiOutDeviceName(i))
                {
                    iMidiOutDevice = i;
                    break;
                }
            }

            if (iMidiOutDevice == 255)
            {
                this.LocationBox.Text = "no MIDI Out device\r\n";
                return;
            }

            // A failed open leaves iMidiOutDevice set to the found index and shows the error code.
            uint retVal = Midi.MidiOutDeviceOpen(iMidiOutDevice);             // MIDIデバイス指定
            if (retVal != MidiAPIs.MidiAPI.MMSYSERR_NOERROR)                  // エラーなら
            {
                this.LocationBox.Text = "Open error ! errno = " + retVal;
                return;
            }
            this.LocationBox.Text = "";
        }

        /// <summary>
        /// Update開始
        /// ひたすら演奏する
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnPlayButtonClicked(object sender, EventArgs e)
        {
            // The title-bar controls and the file and device inputs are disabled while playing, so
            // Cancel or the end of play is the only way back.
            PAUSE.Enabled = true;
            PLAY.Enabled = false;
            FileSel.Enabled = false;
            midiOutDevice.Enabled = false;
            ControlBox = false;
            LocationBox.Text = "Start\r\n";
            // The timer starts before bPlaying is set, and any tick that comes first returns at
            // the guard in SmfPlayProc.
            StartTimer();
            bPlaying = true;            // 演奏中フラグを立てる

        }

        /// <summary>
        /// 再生状態の初期化
        /// </summary>
        private void ResetSequece()
        {
            int trk;

            SeqClock = 0;
            SeqClock_sub = 0;

            // Default 4/4 until a time signature event arrives. ClockMax works out to SmfDivision
            // / (2 - 1), one quarter note.
            Bpm_B = 4;                          // とりあえずデフォルトを設定
            Bpm_M = 2;
            BarMax = 999;
            BeatMax = Bpm_B;
            ClockMax = SmfDivision / (Bpm_M - 1);

            mScount = 0;
            nTotalClock = 0;

            // Tempo returns to 120 BPM, which is 500000 µs per quarter, until the file's first
            // tempo event. RelTempo keeps its value.
            SmfTempo = 120;
            uS_PQN = (uint)(60000000 / SmfTempo);       // SMFから読み取った使い回しのテンポ四分音符当たりの分解能数値
            CalcClockStep();                            // クロックステップの計算

            // Each track's cursor goes back to its first delta, with running status cleared and
            // the active flag set. ReadEvent then preloads the first event, so its delta sits in
            // d_time and an event at delta 0 plays on the first tick.
            for (trk = 0; trk < SmfTracks; trk++)
            {
                sTrk[trk].nptr = sTrk[trk].tptr;
                sTrk[trk].tclock = 0;
                sTrk[trk].d_time = 0;
                sTrk[trk].rsb = 0;
                sTrk[trk].status = 0;
                sTrk[trk].tflag = 0x00000080;
                ReadEvent(trk);
            }
        }

        /// <summary>
        /// 演奏終了
        /// </summary>
        private void PlayStop()
        {
            //------------------------------------------------------------------------
            // タイマ解除
            //------------------------------------------------------------------------
            StopTimer();
        }

        /// <summary>
        /// [Cancel]ボタンクリック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnPauseButtonClicked(object sender, EventArgs e)
        {
            // Stopping the timer first means no further tick plays from state that is being
            // rewound. PLAY is left disabled, so a file must be selected again.
            PlayStop();
            bPlaying = false;
            ResetSequece();
            Progress.Value = 0;
            Midi.MidiOutDeviceReset();
            LocationBox.Text = "Updating was canceled by user!!";
            FileNameBox.Text = "Click the [FileSelect] button to select a file.";
            this.ControlBox = true;
            midiOutDevice.Enabled = true;
            PAUSE.Enabled = false;
            PLAY.Enabled = false;
            FileSel.Enabled = true;
        }

        /// <summary>
        /// フォーム終了時
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnForm1Closing(object sender, FormClosingEventArgs e)
        {
            Midi.MidiOutDeviceReset();                  // 全チャンネルオフ
            Midi.MidiOutDeviceClose();                  // closing on exit
        }

        /// <summary>
        /// Timer開始
        /// </summary>
        private void StartTimer()
        {
            // A timer left over from an earlier start is cancelled before a new one is created.
            if (TimerID != 0)
            {
                timeKillEvent(TimerID);         // TimerIDの取り消し
            }

            // The periodic timer is created only if the 1 ms resolution was granted; otherwise
            // TimerID is not changed and no ticks arrive.
            if (timeBeginPeriod(timer_interval) == TIMERR_NOERROR)
            {
                uint userCtx = 0;
                TimerID = timeSetEvent(timer_interval, timer_interval, teh, ref userCtx, TIME_PERIODIC);
            }
        }

        /// <summary>
        /// Timer停止
        /// </summary>
        private void StopTimer()
        {
            // The period is ended only when a timer id exists, which keeps the timeBeginPeriod and
            // timeEndPeriod calls paired.
            if (TimerID != 0)
            {
                timeKillEvent(TimerID);
                timeEndPeriod(timer_interval);
            }
        }

        //------------------------------------------------------------------------------------
        // onTimerTick
        //------------------------------------------------------------------------------------
        public delegate void OnTimerEventHandler();
        /// <summary>
        /// Set up once in the constructor; every timer callback enters and leaves this same
        /// instance.
        /// </summary>
        private CRITICAL_SECTION CriticalSection;

        /// <summary>
        /// One tick per ms. SmfPlayProc treats each tick as one millisecond for both the tick step
        /// and mScount, so a different interval would change playback speed.
        /// </summary>
        private UInt32 timer_interval = 1;
        /// <summary>
        /// Zero until timeSetEvent returns an id.
        /// </summary>
        private UInt32 TimerID;
        private TimerEventHandler teh;                  // タイマーイベント用delegate関数

        private struct callBackParam
        {
            private int value;
        }

        /// <summary>
        /// タイマー ティック
        /// </summary>
        /// <param name="id"></param>
        /// <param name="msg"></param>
        /// <param name="userCtx"></param>
        /// <param name="rsv1"></param>
        /// <param name="rsv2"></param>
        private void TimerProc(uint id, uint msg, ref uint userCtx, uint rsv1, uint rsv2)
        {
            // The callback runs on a winmm thread, and the lock makes overlapping callbacks wait
            // until the previous tick finishes.
            EnterCriticalSection(ref CriticalSection);
            try
            {
                OnTimerEventHandler tef = SmfPlayProc;
                // Invoke runs SmfPlayProc on the UI thread and blocks until it returns, so
                // controls and playback state are touched only there.
                Invoke(tef);
            }
            finally
            {
                // In finally, so the lock is released even if the invoked tick throws.
                LeaveCriticalSection(ref CriticalSection);
            }
        }


        // クリティカル セクション API
        [DllImport("kernel32.dll")]
        private static extern void InitializeCriticalSection(out CRITICAL_SECTION lpCriticalSection);

        [DllImport("kernel32.dll")]
        private static extern void EnterCriticalSection(ref CRITICAL_SECTION lpCriticalSection);

        [DllImport("kernel32.dll")]
        private static extern void LeaveCriticalSection(ref CRITICAL_SECTION lpCriticalSection);

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナで生成されたコード

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.FileNameBox = new System.Windows.Forms.TextBox();
            this.FileSelDialog = new System.Windows.Forms.OpenFileDialog();
            this.FileSel = new System.Windows.Forms.Button();
            this.midiOutDevice = new System.Windows.Forms.ComboBox();
            this.PLAY = new System.Windows.Forms.Button();
            this.PAUSE = new System.Windows.Forms.Button();
            this.MidiOut = new System.Windows.Forms.GroupBox();
            this.LocationBox = new System.Windows.Forms.TextBox();
            this.Progress = new System.Windows.Forms.ProgressBar();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.MidiOut.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // FileNameBox
            // 
            this.FileNameBox.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.FileNameBox.Location = new System.Drawing.Point(10, 20);
            this.FileNameBox.Margin = new System.Windows.Forms.Padding(2);
            this.FileNameBox.Name = "FileNameBox";
            this.FileNameBox.Size = new System.Drawing.Size(300, 19);
            this.FileNameBox.TabIndex = 1;
            // 
            // FileSel
            // 
            this.FileSel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(192)))), ((int)(((byte)(192)))));
            this.FileSel.Font = new System.Drawing.Font("MS UI Gothic", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.FileSel.Location = new System.Drawing.Point(15, 15);
            this.FileSel.Margin = new System.Windows.Forms.Padding(2);
            this.FileSel.Name = "FileSel";
            this.FileSel.Size = new System.Drawing.Size(90, 60);
            this.FileSel.TabIndex = 2;
            this.FileSel.Text = "File Select";
            this.FileSel.UseVisualStyleBackColor = false;
            this.FileSel.Click += new System.EventHandler(this.OnFileSelClick);
            // 
            // midiOutDevice
            // 
            this.midiOutDevice.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.midiOutDevice.FormattingEnabled = true;
            this.midiOutDevice.Location = new System.Drawing.Point(10, 20);
            this.midiOutDevice.Margin = new System.Windows.Forms.Padding(2);
            this.midiOutDevice.Name = "midiOutDevice";
            this.midiOutDevice.Size = new System.Drawing.Size(300, 20);
            this.midiOutDevice.TabIndex = 3;
            this.midiOutDevice.SelectedIndexChanged += new System.EventHandler(this.OnMidiOutSelChanged);
            // 
            // PLAY
            // 
            this.PLAY.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(255)))), ((int)(((byte)(192)))));
            this.PLAY.Enabled = false;
            this.PLAY.Font = new System.Drawing.Font("MS UI Gothic", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.PLAY.Location = new System.Drawing.Point(140, 15);
            this.PLAY.Margin = new System.Windows.Forms.Padding(2);
            this.PLAY.Name = "PLAY";
            this.PLAY.Size = new System.Drawing.Size(90, 60);
            this.PLAY.TabIndex = 4;
            this.PLAY.Text = "Update";
            this.PLAY.UseVisualStyleBackColor = false;
            this.PLAY.Click += new System.EventHandler(this.OnPlayButtonClicked);
            // 
            // PAUSE
            // 
            this.PAUSE.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(128)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
            this.PAUSE.Enabled = false;
            this.PAUSE.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.PAUSE.Location = new System.Drawing.Point(270, 15);
            this.PAUSE.Margin = new System.Windows.Forms.Padding(2);
            this.PAUSE.Name = "PAUSE";
            this.PAUSE.Size = new System.Drawing.Size(65, 24);
            this.PAUSE.TabIndex = 5;
            this.PAUSE.Text = "Cancel";
            this.PAUSE.UseVisualStyleBackColor = false;
            this.PAUSE.Click += new System.EventHandler(this.OnPauseButtonClicked);
            // 
            // MidiOut
            // 
            this.MidiOut.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
            this.MidiOut.Controls.Add(this.midiOutDevice);
            this.MidiOut.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.MidiOut.Location = new System.Drawing.Point(15, 160);
            this.MidiOut.Margin = new System.Windows.Forms.Padding(2);
            this.MidiOut.Name = "MidiOut";
            this.MidiOut.Padding = new System.Windows.Forms.Padding(2);
            this.MidiOut.Size = new System.Drawing.Size(320, 55);
            this.MidiOut.TabIndex = 8;
            this.MidiOut.TabStop = false;
            this.MidiOut.Text = "MIDI OUT Device";
            // 
            // LocationBox
            // 
            this.LocationBox.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.LocationBox.Location = new System.Drawing.Point(10, 25);
            this.LocationBox.Margin = new System.Windows.Forms.Padding(2);
            this.LocationBox.Name = "LocationBox";
            this.LocationBox.ReadOnly = true;
            this.LocationBox.Size = new System.Drawing.Size(300, 19);
            this.LocationBox.TabIndex = 9;
            // 
            // Progress
            // 
            this.Progress.Location = new System.Drawing.Point(10, 60);
            this.Progress.Margin = new System.Windows.Forms.Padding(2);
            this.Progress.Name = "Progress";
            this.Progress.Size = new System.Drawing.Size(300, 25);
            this.Progress.TabIndex = 11;
            // 
            // groupBox3
            // 
            this.groupBox3.BackColor = System.Drawing.Color.Silver;
            this.groupBox3.Controls.Add(this.LocationBox);
            this.groupBox3.Controls.Add(this.Progress);
            this.groupBox3.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.groupBox3.Location = new System.Drawing.Point(15, 230);
            this.groupBox3.Margin = new System.Windows.Forms.Padding(2);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Padding = new System.Windows.Forms.Padding(2);
            this.groupBox3.Size = new System.Drawing.Size(320, 101);
            this.groupBox3.TabIndex = 12;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Updating Progress";
            // 
            // groupBox2
            // 
            this.groupBox2.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
            this.groupBox2.Controls.Add(this.FileNameBox);
            this.groupBox2.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.groupBox2.Location = new System.Drawing.Point(15, 90);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(320, 55);
            this.groupBox2.TabIndex = 13;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Update File";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ButtonFace;
            this.CausesValidation = false;
            this.ClientSize = new System.Drawing.Size(353, 343);
            this.Controls.Add(this.FileSel);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.MidiOut);
            this.Controls.Add(this.PAUSE);
            this.Controls.Add(this.PLAY);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(2);
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "TorviTia";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnForm1Closing);
            this.MidiOut.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        /// <summary>
        /// 必要なデザイナ変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TextBox FileNameBox;
        private System.Windows.Forms.OpenFileDialog FileSelDialog;

        private System.Windows.Forms.Button FileSel;
        private System.Windows.Forms.ComboBox midiOutDevice;
        private System.Windows.Forms.Button PLAY;
        private System.Windows.Forms.Button PAUSE;
        private System.Windows.Forms.GroupBox MidiOut;
        private System.Windows.Forms.TextBox LocationBox;
        private System.Windows.Forms.ProgressBar Progress;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.GroupBox groupBox2;

        /// <summary>
        /// Every MIDI device call in this form goes through this one instance.
        /// </summary>
        MidiAPIs.MidiAPI Midi = new MidiAPIs.MidiAPI();
    }
}
