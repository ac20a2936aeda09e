/*
 * Stores the payment terminal's device type, serial port and bit rate as a data-contract XML file
 * beside the executing assembly, and reads it back. Load, Save and Reset all work on the one path
 * from terminal_config_filename. The SaveTo overloads write the same XML into any stream, and the
 * serialize helpers use them to hand bytes to a caller instead of a file. Parse builds a config
 * from a semicolon-separated key=value string instead. Configure picks a settings form for a
 * terminal type by reflection, shows it filled from Load, and saves the result to the file or to a
 * callback.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.IO;

namespace Brivato.Internal.OnlinePayment
{
    [System.Runtime.Serialization.DataContract]
    class TerminalConfig
    {
        /// <summary>
        /// The path is computed once, on first use, by _terminal_config and reused after that.
        /// </summary>
        internal static string terminal_config_filename
        {
            get
            {
                return _terminal_config.Value;
            }
        }

        /// <summary>
        /// Every failure, including a missing file, unreadable XML or a stored type of NON, ends in
        /// the catch and yields null, so callers get no config rather than an exception.
        /// </summary>
        public static TerminalConfig Load()
        {
            try
            {
                var s = new System.Runtime.Serialization.DataContractSerializer(typeof(TerminalConfig));

                using (var fs = File.OpenRead(terminal_config_filename))
                {
                    var cfg = (TerminalConfig)s.ReadObject(fs);
                    // This exception only routes a NON type into the catch below, which turns it
                    // into null.
                    if (cfg.Type == PaymentTerminalType.NON) throw new InvalidOperationException("Ошибка конфигурации платёжного терминала");
                    return cfg;        

                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// File.Create replaces any existing file, so the whole config is rewritten each time.
        /// </summary>
        void Save()
        {
            using (var fs = File.Create(terminal_config_filename))
            {
                SaveTo(fs);
            }
        }
        void SaveTo(Stream stm)
        {
            var s = new System.Runtime.Serialization.DataContractSerializer(typeof(TerminalConfig));

            s.WriteObject(stm, this);
        }

        /// <summary>
        /// Writes a new config holding only the given values; an omitted port or bitrate is
        /// serialized as null.
        /// </summary>
        public static void SaveTo(Stream stm, PaymentTerminalType ptt, string port = null, int? bitrate = null /*9600, 19200...*/)
        {
            var s = new System.Runtime.Serialization.DataContractSerializer(typeof(TerminalConfig));
            var tc = new TerminalConfig
            {
                Type = ptt,
                Port = port,
                Bitrate = bitrate
            };
            s.WriteObject(stm, tc);
        }

        public static void Save(PaymentTerminalType ptt, string port = null, int? bitrate = null /*9600, 19200...*/)
        {
            using (var fs = File.Create(terminal_config_filename))
            {
                SaveTo(fs, ptt, port, bitrate);
            }
        }

        /// <summary>
        /// With no file, Load returns null, so deleting the file is how a config is cleared.
        /// </summary>
        public static void Reset()
        {
            File.Delete(terminal_config_filename);
        }

        /// <summary>
        /// Only members marked DataMember are serialized, so the enum is stored as this int and
        /// Type is a view over it.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        int type { get; set; }
        public PaymentTerminalType Type
        {
            get { return (PaymentTerminalType)type; }
            set
            {
                type = (int)value;
            }
        }

        [System.Runtime.Serialization.DataMember]
        public string Port { get; set; }

        [System.Runtime.Serialization.DataMember]
        public int? Bitrate { get; set; }

        /// <summary>
        /// Two forms are accepted: a lone token without '=', read as a type name, or key=value
        /// pairs such as "port=3;baudrate=19200", which give Port "COM3" and Bitrate 19200.
        /// </summary>
        internal static TerminalConfig Parse(string inline)
        {
            if (inline == null) return null;

            var r = new TerminalConfig();

            var parms = inline.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            // This path returns before the NON check at the end, so a bare NON name yields a
            // config rather than null.
            if (parms.Length == 1 && !parms[0].Contains('='))
            {
                r.Type = (PaymentTerminalType)Enum.Parse(typeof(PaymentTerminalType), parms[0], true);
                return r;
            }

            foreach (var p in parms)
            {
                // A segment with no '=' or with more than one, such as "port" or "a=b=c", throws;
                // empty segments from ";;" were already dropped by the split.
                var pv = p.Split('=');
                if (pv.Length != 2)
                    throw new InvalidOperationException("Некорректная строка подключения терминала");
                var key = pv[0].Trim();
                var value = pv[1].Trim();

                // Keys match case-insensitively and unknown keys are ignored; type names are also
                // parsed ignoring case, and an unknown name makes Enum.Parse throw.
                switch (key.ToLower())
                {
                    case "device":
                        r.Type = (PaymentTerminalType)Enum.Parse(typeof(PaymentTerminalType), value, true);
                        break;
                    case "port":
                        // The COM prefix test is case-sensitive, so "com3" goes to the numeric
                        // branch, fails TryParse and leaves Port unset.
                        if (value.StartsWith("COM"))
                        {
                            r.Port = value;
                        }
                        else
                        {
                            //числовой порт
                            int port;
                            // NumberStyles.None accepts digits only, so "+3" or "3.0" also leaves
                            // Port unset, while "03" gives "COM3".
                            if (int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out port))
                            {
                                r.Port = "COM" + port;
                            }
                        }
                        break;
                    case "bitrate":
                    case "baudrate":
                        // A non-numeric rate makes int.Parse throw, which ends the whole parse.
                        r.Bitrate = int.Parse(value);
                        break;
                }
            }

            // A string that sets no device, such as "port=3", returns null.
            if (r.Type != PaymentTerminalType.NON)
                return r;
            else
            return null;
        }

        /// <summary>
        /// If the type's enum field carries a ConfigureAttribute, that form edits the details; if
        /// not, only the type is saved. When a save callback is given, the serialized bytes go to
        /// it and no file is written.
        /// </summary>
        internal static void Configure(PaymentTerminalType paymentTerminalType, IWin32Window window, Action<byte[]> save = null)
        {
            // Walks the enum's public static fields and keeps those whose value equals
            // paymentTerminalType and that carry ConfigureAttribute, then creates the FormType. If
            // several names share the value, the first one with the attribute wins. FirstOrDefault
            // stops the query there, so only that one form is created.
            var cfg_form = typeof(PaymentTerminalType).GetFields()
                .Where(f => f.IsStatic && f.FieldType == typeof(PaymentTerminalType))
                .Select(f => new { f, value = (PaymentTerminalType)f.GetValue(null) })
                .Where(a => a.value == paymentTerminalType)
                .Select(a => new { _ = a, a = a.f.GetAttribute<ConfigureAttribute>() })
                .Where(a => a.a != null)
                .Select(a => new { a, ft = a.a.FormType })
                .Select(a => new { a, cf = Activator.CreateInstance(a.ft) })
                .Select(a => a.cf)
                .FirstOrDefault();

            if (cfg_form != null)
            {
                // The created type must be both a Form and an ITerminalConfig, or the casts throw;
                // the using block disposes the form after the dialog.
                using (var f = (Form)cfg_form)
                {
                    f.StartPosition = FormStartPosition.CenterParent;
                    f.ShowIcon = false;
                    f.ShowInTaskbar = false;

                    var cf = (ITerminalConfig)cfg_form;
                    // Load gives null when no valid file exists, so the form then starts without
                    // prior settings.
                    cf.TerminalConfig = TerminalConfig.Load();

                    if (f.ShowDialog(window) == System.Windows.Forms.DialogResult.OK)
                    {
                        var newcfg = cf.TerminalConfig;
                        // The form may return null. Save then deletes the file, and the save callback
                        // gets a config of no device, which Load also reads as none.
                        if (newcfg != null)
                            newcfg.Type = paymentTerminalType;

                        if (save != null)
                            save(newcfg != null ? serialize(newcfg) : serialize(PaymentTerminalType.NON));
                        else
                            Save(newcfg);
                    }
                    else
                        throw new OperationCanceledException();
                }
            }
            else
            {
                if (save != null)
                    save(serialize(paymentTerminalType));
                else
                    TerminalConfig.Save(paymentTerminalType);
            }
        }

        /// <summary>
        /// The result holds only the type; port and bitrate are null.
        /// </summary>
        static byte[] serialize(PaymentTerminalType ptt)
        {
            using (var s = new MemoryStream())
            {
                TerminalConfig.SaveTo(s, ptt);
                return s.ToArray();
            }
        }

        static byte[] serialize(TerminalConfig cfg)
        {
            using (var s = new MemoryStream())
            {
                cfg.SaveTo(s);
                return s.ToArray();
            }
        }

        /// <summary>
        /// A null config deletes the file instead of writing one.
        /// </summary>
        public static void Save(TerminalConfig newcfg)
        {
            if (newcfg != null)
                newcfg.Save();
            else
                TerminalConfig.Reset();
        }

        /// <summary>
        /// Location points at the assembly containing this code, so the file sits in that
        /// directory.
        /// </summary>
        static readonly Lazy<string> _terminal_config = new Lazy<string>(
            () => Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "terminal.config")
            );

    }
}
