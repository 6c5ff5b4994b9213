/*
 * Drives a firmware update over a serial port, and a driver install, from a WPF window. On each
 * tick, timerPublic runs scanSerial, which probes ports through checkSerial, remembers the port
 * whose reply matches DEV_TYPE and attaches the frame parser to SerialReadTimer. The update button
 * stops scanning, opens that port and sends a start frame and then the embedded firmware in
 * numbered packets. After each frame it waits on serial_send_flag, which is set by three parts:
 * DataReceived collects bytes on the UI thread, SerialReadTimer_Tick turns a finished frame into
 * an accept, reject or resend flag, and SerialWatchTimer asks for a resend after a second of
 * silence. The driver button extracts the embedded installer files into a fresh folder, runs the
 * installer elevated and then deletes the folder. Status text is looked up by resource key, so
 * language_Click can swap dictionaries and redraw it.
 */
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Ports;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Threading;
using System.IO;
using System.Text.RegularExpressions;

namespace MM433固件升级软件
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// "/" marks that no device port is known; checkSerial sets a real name here, and
        /// scanSerial and updateAllFirmware test for "/".
        /// </summary>
        private string useSerial = "/";
        SerialPort serial = null;
        private DispatcherTimer timerPublic;
        private DispatcherTimer SerialReadTimer;
        private DispatcherTimer SerialWatchTimer;
        /// <summary>
        /// Query frame that checkSerial writes to each candidate port; a matching reply identifies
        /// the device.
        /// </summary>
        private byte[] checkDevCmd = new byte[] { 0xA5, 0x10, 0x10, 0x00 };
        private string exePath;
        private string installDirectory;
        /// <summary>
        /// Embedded resource name of the firmware image; the constructor also cuts the version
        /// shown after a successful update out of this name.
        /// </summary>
        private string mcuFirmwarePath = "AC313_Update.binfile.main.FW-LKF06-MAIN-APP-V1.0.1(E635DD2F).bin";
        private string ChargeFirmwarePath = "FC326_Update.binfile.charge.FW-LKF05-Charge-APP-V1.0.3(D7F4584D).bin";
        private string infinstallpath = "C:\\Windows\\System32\\InfDefaultInstall.exe";
        /// <summary>
        /// Resource-name prefix; CreateTmpFIle appends each file name below to find the embedded
        /// driver files.
        /// </summary>
        private string chDir = "FC326_Update.CH341SER64win7.CH341SER.";
        private string chdllname = "CH341PT.DLL";
        private string chsys64name = "CH341S64.SYS";
        private string chsys98name = "CH341S98.SYS";
        private string chcatname = "ch341SER.CAT";
        private string chinfname = "CH341SER.INF";
        private string chsysname = "CH341SER.SYS";
        private string chvxdname = "CH341SER.VXD";
        private string dpx64name = "dpinst_x64.exe";
        private string dpx86name = "dpinst_x86.exe";

        /// <summary>
        /// Handshake between the timers and the send loops: 0 waiting, 1 reply accepted, 2 device
        /// answered with zero in bytes 4 and 5, 3 resend needed (bad frame or reply timeout).
        /// </summary>
        private byte serial_send_flag;
        /// <summary>
        /// Payload bytes per data packet; updateAllFirmware sets it to 124 at the start of each
        /// update.
        /// </summary>
        private int send_file_count = 12;
        private int ljcount;
        private int trycount;

        /// <summary>
        /// Port count seen on the previous scan; every port is probed again only when this count
        /// grows.
        /// </summary>
        private int serialList_Length;
        private int device_connected;
        /// <summary>
        /// Set to 1 by an update or driver install so the connected message does not overwrite
        /// their result; scanSerial clears it when the device disappears.
        /// </summary>
        private int status_lock;

        /// <summary>
        /// Ticks since the last received byte; the parser acts only once this reaches 2.
        /// </summary>
        private int serial_read_timer;
        /// <summary>
        /// Bytes gathered in serial_read_buf since the last parse; the parser resets it to 0 on
        /// every pass that finds data.
        /// </summary>
        private int serial_read_num;
        private byte[] serial_read_buf = new byte[512];
        /// <summary>
        /// Resource key of the current status text, kept so language_Click can reload it in the new
        /// language.
        /// </summary>
        private string updateStatus_id;
        private bool isSerialPortFound;

        private string logoutputpath;
        private string logname;
        private string logcontent;

        /// <summary>
        /// Base folder for extracted driver files; installdriver_Click lengthens this name until no
        /// folder has it.
        /// </summary>
        private string TemporaryFolderDirectory = "C:\\CH340Driver";
        /// <summary>
        /// Blocks re-entry: the send loops pump the dispatcher, so a second click could otherwise
        /// start another update inside the first.
        /// </summary>
        private bool isupdating;
        private byte[] getVersionCmd = new byte[] { 0xA5, 0x10, 0x10, 0x00 };
        /// <summary>
        /// Value that byte 4 of a probe reply must equal for checkSerial to accept the port.
        /// </summary>
        private int DEV_TYPE = 0x06;

        private string newFirmwareVersion;
        public MainWindow()
        {
            InitializeComponent();

            //启动定时器
            timerPublic = new DispatcherTimer();
            // scanSerial first runs after one second and then resets this interval from the port
            // count.
            timerPublic.Interval = TimeSpan.FromMilliseconds(1000);
            timerPublic.Tick += (scanSerial);
            timerPublic.Start();

            // Stays stopped until a frame is sent; it then serves as a one-shot 1 s reply timeout.
            SerialWatchTimer = new DispatcherTimer();
            SerialWatchTimer.Interval = TimeSpan.FromMilliseconds(1000);
            SerialWatchTimer.Tick += (serialWatchTimer_Tick);

            SerialReadTimer = new DispatcherTimer();
            // Runs from the start but has no handler until checkSerial finds the device and
            // attaches SerialReadTimer_Tick.
            SerialReadTimer.Interval = TimeSpan.FromMilliseconds(2);
            SerialReadTimer.Start();

            //获取当前日期（精确到分钟）
            logoutputpath = "C:\\log";
            logname = DateTime.Now.ToString("MM月dd日HH：mm") + "log";
            // Matches "-V" and everything up to "(" or whitespace, and Substring(1) drops the
            // dash: a name containing "-V2.0.3(" gives "V2.0.3". With no match, Value is empty and
            // Substring(1) throws here.
            string pattern = "-V[^(\\s]*";
            Match match = Regex.Match(mcuFirmwarePath, pattern);
            newFirmwareVersion = match.Value.Substring(1);
        }
        private void Sp_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // DataReceived fires on a pool thread; Invoke runs the read on the UI thread, where
            // the parser timer also runs, so serial_read_buf and serial_read_num are never used by
            // two threads at once.
            Dispatcher.Invoke(() =>
            {
                checkReceived(sender, e);
            });
        }
        private void checkReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                //接收串口数据
                int byteCount = serial.BytesToRead;
                // Resetting the counter on each byte makes the parser wait until the line has been
                // quiet for two ticks, so a frame split across events is parsed whole.
                serial_read_timer = 0;
                int i;
                byte[] ReDatas = new byte[byteCount];        //创建字符数组
                serial.Read(ReDatas, 0, byteCount);   //读取数据
                for (i = 0; i < byteCount; i++)
                {
                    // Bytes pile up across events until the parser clears serial_read_num; more
                    // than 512 before that throws, and the message box shows the exception text.
                    serial_read_buf[serial_read_num] = ReDatas[i];
                    serial_read_num++;
                    serial_read_timer = 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void serialWatchTimer_Tick(object sender, EventArgs e)
        {

            // One-shot: each send restarts it explicitly, and flag 3 tells the waiting send loop
            // that no valid reply came within a second.
            SerialWatchTimer.Stop();
            serial_send_flag = 3;
        }

        /// <summary>
        /// Returns 1 when portName answers the query as the expected device, else 0; the port is
        /// opened only for this probe and closed before returning.
        /// </summary>
        int checkSerial(string portName)
        {
            int count = 0;
            SerialPort serialPort = null;
            try
            {
                serialPort = new SerialPort(portName);
                serialPort.WriteTimeout = 50;
                serialPort.ReadTimeout = 50;
                serialPort.BaudRate = 115200;      //设置波特率
                serialPort.Parity = Parity.None;   //设置奇偶校验
                serialPort.StopBits = StopBits.One;//设置停止位,此处设置1个停止位
                serialPort.DataBits = 8; //数据位，一个字节
                serialPort.Open();
                // The reply is read once after a fixed 100 ms wait, so later bytes are not seen; a
                // reply shorter than the indexes tested throws, and the catch returns 0.
                serialPort.Write(checkDevCmd, 0, checkDevCmd.Length);
                Thread.Sleep(100);
                byte[] data = new byte[serialPort.BytesToRead];
                serialPort.Read(data, 0, data.Length);
                if (data != null && data.Length > 0 && data[0] == 0xB5 && data[2] == 0x10 && data[3] >= 0x02 && data[4] == DEV_TYPE && data[5] == 0x01)
                {
                    // A length byte above 2 means bytes 6 and 7 carry a big-endian version number:
                    // 0x00 0x65 = 101 gives V1.0.1 (101/100 = 1, 1/10 = 0, 1%10 = 1).
                    if (data[3] > 2)
                    {
                        int temp = data[6];
                        temp = temp << 8;
                        temp |= data[7];
                        versionMCU.Text = "V" + temp / 100 + "." + (temp % 100) / 10 + "." + (temp % 100) % 10;
                    }
                    useSerial = portName;
                    // Removing before adding keeps exactly one subscription however many probes
                    // succeed, so each tick parses the buffer once.
                    SerialReadTimer.Tick -= (SerialReadTimer_Tick);
                    SerialReadTimer.Tick += (SerialReadTimer_Tick);
                    count = 1;
                }
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }

            }
            catch (Exception)
            {
                if (serialPort != null && serialPort.IsOpen)
                {
                    serialPort.Close();
                }
            }
            return count;
        }

        #region  扫描串口
        //扫描串口事件
        public void scanSerial(object sender, EventArgs e)
        {
            //通过API函数GetPortNames()来搜索当前所有的串口名字
            #region 方法1
            string[] ports = SerialPort.GetPortNames();
            // Each probe costs about 100 ms plus open and close, so the interval grows with the
            // port count: 3 ports give a 1.5 s period. No ports at all counts as disconnected.
            if (ports.Length > 0)
            {
                timerPublic.Interval = TimeSpan.FromMilliseconds(500 * ports.Length);
            }
            else
            {
                timerPublic.Interval = TimeSpan.FromMilliseconds(500);
                device_connected = 0;
            }
            // A known port is probed again on every tick so that unplugging is noticed. The full
            // scan below runs only when nothing answered and the port list grew.
            if (ports.Length != 0 && useSerial != "/")
            {
                device_connected = checkSerial(useSerial);
            }
            if (device_connected == 0 && ports.Length != 0 && serialList_Length != ports.Length)
            {
                if (serialList_Length < ports.Length)
                {
                    foreach (string port in ports)
                    {
                        device_connected = checkSerial(port);
                        if (device_connected > 0)
                        {
                            break;
                        }
                    }
                }
            }
            serialList_Length = ports.Length;
            if (device_connected > 0)
            {
                // status_lock keeps an update or install result on screen while the device stays
                // connected.
                if (status_lock == 0)
                {
                    setUpdateStatusContext("deviceConnected", Colors.LimeGreen);
                }
            }
            else
            {
                setUpdateStatusContext("deviceDisconnected", Colors.Black);
                status_lock = 0;
                // Losing a known port zeroes the saved count, so the next tick that finds any
                // ports sees growth and probes them all.
                if (useSerial != "/")
                {
                    serialList_Length = 0;
                }
                useSerial = "/";
                progressMcu.Value = 0;
                updatepercentage.Content = " ";
                versionMCU.Text = "V-.-.-";

            }
            #endregion
        }
        #endregion
        /// <summary>
        /// Ends an update: clears isupdating, closes the firmware stream and the port (close errors
        /// ignored) and shows the text for noticekey with tag appended. tag is a step number after
        /// an error key, or the new version after notice4. The text colour is left unchanged.
        /// </summary>
        public void resetWindow(Stream fs, SerialPort sp, string noticekey, string tag, bool isupdatefail)
        {
            isupdating = false;
            fs.Close();
            try
            {
                sp.Close();
            }
            catch (Exception)
            {
            }
            updateStatus.Text = Getsource(noticekey) + tag;
            updateStatus_id = noticekey;
        }
        public void setUpdateStatusContext(string noticeKey, Color color)
        {
            // Unlike resetWindow, this also sets the colour; storing the key lets a language
            // switch redraw the message.
            updateStatus.Text = Getsource(noticeKey);
            updateStatus.Foreground = new SolidColorBrush(color);
            updateStatus_id = noticeKey;
        }
        //根据关键字获取资源文件中的值
        public string Getsource(string key)
        {
            // Searches the application resources, merged language dictionary included; a missing
            // key or a non-string value gives null.
            return Application.Current.Resources[key] as string;
        }

        #region  程序升级主代码
        private void update_Click(object sender, RoutedEventArgs e)
        {
            //单片机固件升级
            updateAllFirmware(sender, e);
        }
        #endregion

        public void updateAllFirmware(object sender, EventArgs e)
        {
            // Runs the whole update on the UI thread. The wait loops below pump the dispatcher,
            // which is also how the timers and received data reach serial_send_flag.
            if (isupdating)
            {
                return;
            }
            status_lock = 1;
            // Scanning stops so checkSerial cannot open the same port during the update; each exit
            // path below starts it again.
            timerPublic.Stop();
            setUpdateStatusContext("notice2", Colors.Black);
            isupdating = true;
            if (useSerial == "/")
            {
                setUpdateStatusContext("error3", Colors.Red);
                ljcount = 0;
                isupdating = false;
                timerPublic.Start();
                return;
            }
            serial = new SerialPort(useSerial);
            serial.BaudRate = 115200;      //设置波特率
            serial.Parity = Parity.None;   //设置奇偶校验
            serial.StopBits = StopBits.One;//设置停止位,此处设置1个停止位
            serial.DataBits = 8; //数据位，一个字节
            serial.DataReceived += new SerialDataReceivedEventHandler(Sp_DataReceived);

            // Up to five open attempts with errors swallowed; only the IsOpen check after the loop
            // decides.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    serial.Open();   //开启串口
                }
                catch
                {
                }
                if (serial.IsOpen)
                {
                    break;
                }
            }
            if (!serial.IsOpen)
            {
                setUpdateStatusContext("error3", Colors.Red);
                isupdating = false;
                timerPublic.Start();
                return;
            }

            //单片机固件升级开始
            byte[] buf = new byte[102400000];
            byte[] bytestosend = new byte[3000];

            int buf_len;
            int n;
            int offset, progress;
            int message_size;
            ushort checksum;

            // 124 payload bytes per packet; the check keeps at least 12.
            send_file_count = 0x7C;
            if (send_file_count < 12)
            {
                send_file_count = 12;
            }

            Stream fs;
            //根据名称获取资源文件中的固件
            fs = Assembly.GetExecutingAssembly().GetManifestResourceStream(mcuFirmwarePath);
            if (fs == null || fs.Length == 0)
            {
                setUpdateStatusContext("error9", Colors.Red);
                isupdating = false;
                timerPublic.Start();
                return;
            }
            if (fs != null)
            {
                buf_len = FiletoBinary(buf, mcuFirmwarePath, fs);
                if (buf_len > 0)
                {

                    // offset is both the number of full packets and the index of the last packet.
                    // A 1000-byte image gives offset 8 (8 × 124 = 992), so packets 0 to 8 are sent
                    // and the bar maximum is 9.
                    offset = buf_len / send_file_count;
                    progressMcu.Maximum = buf_len / send_file_count;
                    progressMcu.Maximum += 1;
                    progressMcu.Value = 0;
                    progressMcu.Foreground = new SolidColorBrush(Colors.LimeGreen);
                    updatepercentage.Foreground = new SolidColorBrush(Colors.LimeGreen);
                    // Start frame: byte 1 holds the checksum of bytes 2 onward (command, length n
                    // and the two-byte count), and n + 4 bytes are written. Only the low 16 bits
                    // of offset are sent.
                    n = 2;
                    bytestosend[0] = 0xA5;
                    bytestosend[2] = 0x30;
                    bytestosend[3] = (byte)(n & 0xFF);
                    bytestosend[4] = (byte)((offset & 0xFF00) >> 8);
                    bytestosend[5] = (byte)(offset & 0xFF);
                    checksum = ChecksumFunc(bytestosend, 2, n + 2);
                    bytestosend[1] = (byte)(checksum & 0xFF);
                    try
                    {
                        serial.Write(bytestosend, 0, n + 4);
                    }
                    catch (Exception)
                    {
                        resetWindow(fs, serial, "error4", "1", true);
                        timerPublic.Start();
                        return;
                    }
                    versionCharge.Text = "V-.-.-";
                    versionMCU.Text = "V-.-.-";
                    serial_send_flag = 0;
                    SerialWatchTimer.Start();
                    trycount = 0;
                    bool mcuResponded = false;
                    setUpdateStatusContext("notice6", Colors.LimeGreen);
                    // Waits for the device's answer. Flag 1 accepts. Flag 2 forces trycount to 20,
                    // which ends the loop as a rejection. Flag 3 resends and counts one try, so
                    // ten one-second timeouts also end the loop.
                    while (true)
                    {
                        if (serial_send_flag == 1)
                        {
                            serial_send_flag = 0;
                            mcuResponded = true;
                            break;
                        }
                        else if (serial_send_flag == 2)
                        {
                            trycount = 20;
                        }
                        else if (serial_send_flag == 3)
                        {
                            serial_send_flag = 0;
                            try
                            {
                                serial.Write(bytestosend, 0, n + 4);
                            }
                            catch (Exception)
                            {
                                System.Threading.Thread.Sleep(100);
                                try
                                {
                                    serial.Open();
                                }
                                catch (Exception)
                                {
                                    resetWindow(fs, serial, "error4", "2", true);
                                    timerPublic.Start();
                                    return;
                                }
                            }
                            SerialWatchTimer.Start();
                            trycount++;
                        }
                        // Processing Background-priority work lets DataReceived callbacks and the
                        // timers run inside this loop; without it the flags could not change.
                        Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate { }));
                        if (trycount >= 10)
                        {
                            break;
                        }
                    }
                    if (!mcuResponded)
                    {
                        // trycount reaches 20 only through flag 2, so a rejection gets its own
                        // error key; otherwise the retries ran out.
                        if (trycount == 20)
                        {
                            resetWindow(fs, serial, "error5", "1", true);
                            timerPublic.Start();
                            return;
                        }
                        resetWindow(fs, serial, "error6", "1", true);
                        timerPublic.Start();
                        return;
                    }
                    // progress runs up to and including offset so that the remainder packet goes
                    // last.
                    for (progress = 0; progress <= offset; progress++)//开始发送bin档数据
                    {
                        serial_send_flag = 0;
                        if (progress == offset)
                        {
                            // The last packet carries buf_len % 124 bytes, 8 for a 1000-byte
                            // image. For an exact multiple, n is 0 and the packet carries only its
                            // indexes.
                            message_size = buf_len % send_file_count;
                            if (message_size > 0)
                            {
                                int index = progress * send_file_count;
                                for (n = 0; n < message_size; n++)
                                {
                                    bytestosend[8 + n] = buf[index + n];
                                }
                            }
                            else
                            {
                                n = 0;
                            }
                        }
                        else
                        {
                            int index = progress * send_file_count;
                            for (n = 0; n < send_file_count; n++)
                            {
                                bytestosend[8 + n] = buf[index + n];
                            }
                        }
                        // The length byte counts the four index bytes plus the payload, so 124
                        // data bytes give n = 128 and a 132-byte frame. Bytes 4–5 hold the packet
                        // count and bytes 6–7 this packet's index, both big-endian.
                        n += 4;
                        bytestosend[0] = 0xA5;
                        bytestosend[2] = 0x31;
                        bytestosend[3] = (byte)(n & 0xFF);
                        bytestosend[4] = (byte)((offset & 0xFF00) >> 8);
                        bytestosend[5] = (byte)(offset & 0xFF);
                        bytestosend[6] = (byte)((progress & 0xFF00) >> 8);
                        bytestosend[7] = (byte)(progress & 0xFF);
                        checksum = ChecksumFunc(bytestosend, 2, n + 2);
                        bytestosend[1] = (byte)(checksum & 0xFF);
                        try
                        {
                            serial.Write(bytestosend, 0, n + 4);
                        }
                        catch (Exception)
                        {
                            resetWindow(fs, serial, "error4", "3", true);
                            timerPublic.Start();
                            return;
                        }
                        // Each packet gets a fresh one-second timeout and up to ten resends.
                        SerialWatchTimer.Start();
                        trycount = 0;
                        bool packetAcked = false;
                        while (true)
                        {
                            if (serial_send_flag == 1)
                            {
                                serial_send_flag = 0;
                                packetAcked = true;
                                break;
                            }
                            else if (serial_send_flag == 2)
                            {
                                trycount = 20;
                            }
                            else if (serial_send_flag == 3)
                            {
                                serial_send_flag = 0;
                                try
                                {
                                    serial.Write(bytestosend, 0, n + 4);
                                }
                                catch (Exception)
                                {
                                    resetWindow(fs, serial, "error4", "4", true);
                                    timerPublic.Start();
                                    return;
                                }
                                SerialWatchTimer.Start();
                                trycount++;
                            }
                            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate { }));
                            if (trycount >= 10)
                            {
                                break;
                            }
                        }
                        if (!packetAcked)
                        {
                            resetWindow(fs, serial, "notice4", "1", true);
                            // A rejection of the first packet and a rejection later in the image
                            // show different messages; plain timeouts show error6 with tag 2.
                            if (trycount == 20)
                            {
                                if (progress == 0)
                                {
                                    resetWindow(fs, serial, "error7", "1", true);
                                    timerPublic.Start();
                                    return;
                                }
                                resetWindow(fs, serial, "error8", "1", true);
                                timerPublic.Start();
                                return;
                            }
                            resetWindow(fs, serial, "error6", "2", true);
                            timerPublic.Start();
                            return;
                        }
                        // Progress counts acknowledged packets: after 3 of 9 the label reads 33%.
                        progressMcu.Value += 1;
                        int percentage = (int)(progressMcu.Value * 100 / progressMcu.Maximum);
                        updatepercentage.Content = percentage.ToString() + "%";
                    }
                    // The success text is notice4 followed by the version cut from the resource
                    // name.
                    resetWindow(fs, serial, "notice4", newFirmwareVersion, false);

                }
                // Blocks the UI thread for a second before scanning resumes.
                System.Threading.Thread.Sleep(1000);
            }

            timerPublic.Start();
        }
        #region 计时器事件
        /// <summary>
        /// Parses at most one frame per pass, on every second tick after the last byte, and turns
        /// it into serial_send_flag for the send loops.
        /// </summary>
        private void SerialReadTimer_Tick(object sender, EventArgs e)
        {
            serial_read_timer += 1;
            if (serial_read_timer >= 2)
            {
                serial_read_timer = 0;
            }
            else
            {
                return;
            }
            // Four bytes is the least that holds header, checksum, command and length; 1 to 3
            // buffered bytes are dropped.
            if (serial_read_num > 3)
            {
                if (serial_read_buf[0] == 0xB5)
                {
                    ushort checksum;
                    ushort serial_checksum = serial_read_buf[1];
                    ushort serial_read_length = serial_read_buf[3];
                    // The checksum covers the command, the length byte and that many payload
                    // bytes, so a length of 2 sums indexes 2 to 5. Lengths of 248 or more are
                    // refused.
                    if (serial_read_length < 248)
                    {
                        int length = serial_read_length + 2;
                        checksum = ChecksumFunc(serial_read_buf, 2, length);
                        if (serial_checksum == checksum)
                        {
                            // Only these commands stop the watch timer. A valid frame with another
                            // command leaves the flag as it is, so the timeout can still trigger a
                            // resend.
                            if (serial_read_buf[2] == 0x30 || serial_read_buf[2] == 0x31 || serial_read_buf[2] == 0x32 || serial_read_buf[2] == 0x33)
                            {
                                SerialWatchTimer.Stop();
                                // Zero in bytes 4 and 5 counts as a rejection (flag 2); any other
                                // value counts as success.
                                if (serial_read_buf[4] == 0 && serial_read_buf[5] == 0)
                                {
                                    serial_send_flag = 2;
                                }
                                else
                                {
                                    serial_send_flag = 1;
                                }
                            }
                        }
                        else
                        {
                            serial_send_flag = 3;
                        }
                    }
                    else
                    {
                        serial_send_flag = 3;
                    }
                }
                else
                {
                    serial_send_flag = 3;
                }
                // The buffer is cleared after every parse, good or bad, so each reply starts again
                // at index 0.
                serial_read_num = 0;
            }
            else if (serial_read_num > 0)
            {
                serial_read_num = 0;
            }
        }
        #endregion
        /// <summary>
        /// Reads the mcuFirmwarePath resource itself, not the path argument, into bytmp and returns
        /// its length.
        /// </summary>
        public int FiletoBinary(byte[] bytmp, string path)
        {
            Stream fs = Assembly.GetExecutingAssembly().GetManifestResourceStream(mcuFirmwarePath);
            BinaryReader binReader = new BinaryReader(fs);
            int file_len = (int)fs.Length;
            binReader.Read(bytmp, 0, file_len);
            binReader.Close();
            fs.Close();
            return file_len;
        }
        public int FiletoBinary(byte[] bytmp, string path, Stream stream)
        {
            // Copies the stream into bytmp from index 0 and returns its length; closing the reader
            // also closes the stream.
            BinaryReader binReader = new BinaryReader(stream);
            int file_len = (int)stream.Length;
            binReader.Read(bytmp, 0, file_len);
            binReader.Close();
            return file_len;
        }

        /// <summary>
        /// 创建临时文件
        /// </summary>
        /// <param name="path">文件路径</param>
        private void CreateTmpFIle(string path)
        {
            //加载当前程序集
            Assembly assembly = Assembly.GetExecutingAssembly();
            //获取资源流
            Stream stream = assembly.GetManifestResourceStream(chDir + path);
            // Copies embedded resource chDir + path to a file of the same name in
            // TemporaryFolderDirectory, which must already exist; File.Create replaces an existing
            // file.
            byte[] buf = new byte[stream.Length];
            stream.Read(buf, 0, buf.Length);
            stream.Close();
            FileStream fs = File.Create(System.IO.Path.Combine(TemporaryFolderDirectory, path));
            fs.Write(buf, 0, buf.Length);
            fs.Flush();
            fs.Close();
        }

        public void InstallDriverByInfInstall()
        {
            // Delegates to InstallDriverByDpinst, so both branches of installdriver_Click run the
            // same installer.
            InstallDriverByDpinst();
        }
        /// <summary>
        /// 驱动安装dpinst
        /// </summary>
        public void InstallDriverByDpinst()
        {
            try
            {
                Process process = new Process();
                // Shell execute is needed for the runas verb, which asks Windows for elevation;
                // declining the prompt throws, and the catch reports error10.
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.Verb = "runas";
                if (Environment.Is64BitOperatingSystem)
                {
                    process.StartInfo.FileName = System.IO.Path.Combine(TemporaryFolderDirectory, dpx64name);
                }
                else
                {
                    process.StartInfo.FileName = System.IO.Path.Combine(TemporaryFolderDirectory, dpx86name);
                }
                process.Start();
                process.WaitForExit();

                //获取程序退出状态码
                var code = process.ExitCode;
                process.Dispose();
                // Exit codes 1 and 256 count as success; every other code shows error10.
                if (code == 1 || code == 256)
                {
                    setUpdateStatusContext("notice5", Colors.LimeGreen);
                }
                else
                {
                    setUpdateStatusContext("error10", Colors.Red);
                }
            }
            catch (Exception)
            {
                setUpdateStatusContext("error10", Colors.Red);
            }
        }

        /// <summary>
        /// 安装驱动
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void installdriver_Click(object sender, RoutedEventArgs e)
        {
            if (isupdating)
            {
                return;
            }
            status_lock = 1;
            DirectoryInfo di = new DirectoryInfo(TemporaryFolderDirectory);
            // Appends "1" until the name is free: if C:\CH340Driver exists, C:\CH340Driver1 is
            // tried next. The field keeps the longer name for later clicks.
            while (di.Exists)
            {
                TemporaryFolderDirectory = TemporaryFolderDirectory + "1";
                di = new DirectoryInfo(TemporaryFolderDirectory);
            }
            di.Create();          
            // All nine files are extracted before the installer starts.
            CreateTmpFIle(chdllname);
            CreateTmpFIle(chsys64name);
            CreateTmpFIle(chsys98name);
            CreateTmpFIle(chcatname);
            CreateTmpFIle(chinfname);
            CreateTmpFIle(chsysname);
            CreateTmpFIle(chvxdname);
            CreateTmpFIle(dpx64name);
            CreateTmpFIle(dpx86name);
            if (File.Exists(infinstallpath))
            {
                InstallDriverByInfInstall();
            }
            else
            {
                InstallDriverByDpinst();
            }
            // The installer call waits for exit, so the folder is deleted only after the installer
            // ends.
            di.Delete(true);
        }
        private void driver_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hover handlers tint each label blue and restore black on leave.
            driverLabel.Foreground = new SolidColorBrush(Color.FromArgb(255, 76, 151, 227));
        }
        private void driver_MouseLeave(object sender, MouseEventArgs e)
        {
            driverLabel.Foreground = new SolidColorBrush(Colors.Black);
        }
        private void update_MouseEnter(object sender, MouseEventArgs e)
        {
            updateLabel.Foreground = new SolidColorBrush(Color.FromArgb(255, 76, 151, 227));
        }
        private void update_MouseLeave(object sender, MouseEventArgs e)
        {
            updateLabel.Foreground = new SolidColorBrush(Colors.Black);
        }
        private void language_MouseEnter(object sender, MouseEventArgs e)
        {
            languageChange.Foreground = new SolidColorBrush(Color.FromArgb(255, 76, 151, 227));
        }
        private void language_MouseLeave(object sender, MouseEventArgs e)
        {
            languageChange.Foreground = new SolidColorBrush(Colors.Black);
        }

        /// <summary>
        /// Switches language by replacing slot 0 of the merged dictionaries, which App.OnStartup
        /// fills with exactly one dictionary. A label other than the two expected leaves an empty
        /// dictionary there, and status lookups then return null.
        /// </summary>
        private void language_Click(object sender, MouseEventArgs e)
        {
            ResourceDictionary resource = new ResourceDictionary();
            string content = languageChange.Content as string;
            if (content != null)
            {
                switch (content)
                {
                    case "English":
                        resource.Source = new Uri("eng.xaml", UriKind.Relative);
                        break;
                    case "简体中文":
                        resource.Source = new Uri("chn.xaml", UriKind.Relative);
                        break;
                    default:
                        break;
                }
            }
            Application.Current.Resources.MergedDictionaries[0] = resource;
            // Re-reads the current status key so the message shows in the new language; a tag that
            // resetWindow appended is not kept.
            updateStatus.Text = Getsource(updateStatus_id);
        }

        #region  校验函数
        /// <summary>
        /// Sums len bytes starting at offset and keeps the low 8 bits: 0x30, 0x02, 0x00, 0x08 sum
        /// to 0x3A. A len of 0 or less returns 0.
        /// </summary>
        public byte ChecksumFunc(byte[] buf, int offset, int len)
        {
            int n = 0;
            int i;
            if (len > 0)
            {
                len -= 1;
                for (i = 0; i <= len; i++)
                {
                    n += (buf[i + offset] & 0xFF);
                }
            }
            return (byte)(n & 0xFF);
        }
        #endregion
    }
}
