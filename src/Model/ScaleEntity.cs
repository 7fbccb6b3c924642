namespace ScaleSerialService.Model
{
    /// <summary>
    /// One parsed section. The '[global]' entity supplies the output path, host, company,
    /// TextLength, Line and the delimiter fields. Each service section supplies its port settings
    /// and device values.
    /// </summary>
    public class ScaleEntity
    {
        public string ServiceName { get; set; }
        public string i21Host { get; set; }
        public string CompanyName { get; set; }
        /// <summary>
        /// On the [global] entity, this is how many lines the output file keeps before each new
        /// reading. Zero or less disables trimming.
        /// </summary>
        public int Line { get; set; }
        /// <summary>
        /// The Portname, COM1, COM2, etc 
        /// </summary>
        public string PortName { get; set; }
        /// <summary>
        /// The BaudRate of communication. e.g. 9600.
        /// </summary>
        public int? BaudRate { get; set; }
        /// <summary>
        /// The DataBits of each byte e.g.7 or 8.
        /// </summary>
        public int? DataBit { get; set; }
        /// <summary>
        /// One of the Parity values (default: None).
        /// </summary>
        public string Parity { get; set; }
        /// <summary>
        /// One of the StopBits values (default: One).
        /// </summary>
        public string StopBit { get; set; }
        /// <summary>
        /// Uses one of the Handshake enumeration values. (Handshake.None).
        /// </summary>
        public string HandShake { get; set; }
        /// <summary>
        /// Specify RS485 or RS232 (default: rs232)
        /// </summary>
        public string InterfaceType { get; set; }

        public string FilePath { get; set; }
        public string FileName { get; set; }

        public string Server { get; set; }
        public string DatabaseName { get; set; }
        public string UserName { get; set; }
        public string PassWord { get; set; }

        public int? ScaleDevice { get; set; }
        /// <summary>
        /// Minimum cleaned line length before the fields are cut. When null, every reading is
        /// skipped, since a lifted comparison with null is false.
        /// </summary>
        public int? TextLength { get; set; }
        public bool ShowDateTime { get; set; }
        public bool LineLimit { get; set; }
        /// <summary>
        /// 1 posts weights. Any other value, including null when the key is missing, posts grade
        /// readings.
        /// </summary>
        public int? intDeviceType { get; set; }
        /// <summary>
        /// Column in the scale line where weight starts.
        /// </summary>
        public int weightStartingColumn { get; set; }
        /// <summary>
        /// Length of the weight field of the line read by scale.
        /// </summary>
        public int weightFieldLength { get; set; }
        /// <summary>
        /// Determines if scale device (service) can understand motion.
        /// </summary>
        public bool hasMotion { get; set; }
        /// <summary>
        /// Column in the scale line where motion starts.
        /// </summary>
        public int motionStartingColumn { get; set; }
        /// <summary>
        /// Length of the motion field of the line read by scale.
        /// </summary>
        public int motionFieldLength { get; set; }
        /// <summary>
        /// Scale's way of  communicating the motion is in stable mode.
        /// </summary>
        public string motionStringValidation { get; set; }

    }
}
