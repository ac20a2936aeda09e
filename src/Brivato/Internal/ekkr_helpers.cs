/*
 * Builds the text commands that this library sends to a device, plus a few helpers used around
 * them. PaymentSet holds an amount per payment-form slot and turns those amounts into COMP and
 * FOPL commands. CommandBuilder, the XPaymentAdjustment subclasses and UploadImageScriptGenerator
 * each turn their inputs into fixed-width command strings. The convert helpers supply the tax,
 * VAT-letter and QR error-correction values those commands need. article_code_cache keeps article
 * codes per device and shift under a lock. The regasm hooks adjust the registry entry for a COM
 * class when it is registered or unregistered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml.Linq;
using Brivato.Internal.Gma.QrCodeNet.Encoding;
using NLog;
using Brivato.EKKR;
using Brivato.EKKR.Data;


namespace Brivato.Internal
{
    #pragma warning disable 1591, 1573
    /// <summary>
    /// Holds one int amount for each of 20 payment-form slots. Slots 0–3 are the basic forms and
    /// slots 4–19 are the extended ones. Each slot can also be tied to an extended id kept in
    /// xpf_map.
    /// </summary>
    internal class PaymentSet {
    	protected const int max_basic_PFs = 4;
    	protected const int max_PFs = 20;

    	private readonly int[] amounts = new int[max_PFs];
    	protected readonly int[] xpf_map = new int[max_PFs];

    	private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

    	public PaymentSet() {
    	}

    	public PaymentSet(int p0) {
    		amounts[0] = p0;
    	}

    	public PaymentSet(int p0, int p1) {
    		amounts[0] = p0;
    		amounts[1] = p1;
    	}

    	public PaymentSet(int p0, int p1, int p2) {
    		amounts[0] = p0;
    		amounts[1] = p1;
    		amounts[2] = p2;
    	}

    	public PaymentSet(int p0, int p1, int p2, int p3) {
    		amounts[0] = p0;
    		amounts[1] = p1;
    		amounts[2] = p2;
    		amounts[3] = p3;
    	}

    	public int this[int index] {
    		get { return amounts[index]; }
    		set { amounts[index] = value; }
    	}

    	/// <summary>
    	/// A null ext_id counts as 0. The getter returns 0 when the slot is tied to a different id.
    	/// For example, after this[1,5]=100, setting this[1,5]=50 overwrites the amount, but
    	/// setting this[1,7]=50 throws because the slot still holds 100 under id 5.
    	/// </summary>
    	public int this[int index, int? ext_id] {
    		get { return (xpf_map[index] == ext_id.GetValueOrDefault()) ? amounts[index] : 0; }
    		set {
    			if (amounts[index] != 0 && xpf_map[index] != ext_id.GetValueOrDefault()) {
    				logger.Error("Невозможно одновременно использовать две расширеные формы оплаты ({0} и {1}) с одинаковой основной формой оплаты ({2})", xpf_map[index], ext_id, index);
    				throw new InvalidOperationException("Недопустимая комбинация форм оплаты");
    			}
    			amounts[index] = value;
    			xpf_map[index] = ext_id.GetValueOrDefault();
    		}
    	}

    	protected bool HasMappedForms {
    		get { return Enumerable.Range(0, max_PFs).Any(i => amounts[i] != 0 && xpf_map[i] != 0); }
    	}

    	public bool HasExtended {
    		get { return Enumerable.Range(max_basic_PFs, max_PFs - max_basic_PFs).Any(i => amounts[i] != 0); }
    	}

    	/// <summary>
    	/// With only basic slots, the amounts go out as fixed-width fields in the order 3, 2, 1, 0,
    	/// and rrn is appended as is. Otherwise each nonzero slot is written as a 2-digit index and
    	/// a 10-digit amount, so amounts[5]=250 gives "050000000250". A non-empty rrn is then added
    	/// as TR, its 2-digit length and the rrn itself.
    	/// </summary>
    	public string COMP(ulong sale_sum, ulong refund_sum, string rrn) {
    		if (!HasExtended) {
    			return string.Format("COMP{0:D10}{1:D10}{2:D10}{3:D10}{4:D10}{5:D10}{6}", sale_sum, refund_sum, amounts[3], amounts[2], amounts[1], amounts[0], rrn);
    		}

    		var sb = new StringBuilder();
    		sb.AppendFormat("comp{0:D10}{1:D10}", sale_sum, refund_sum);
    		for (int i=0; i<max_PFs; i++) {
    			if (amounts[i] != 0) {
    				sb.AppendFormat("{0:D2}{1:D10}", i, amounts[i]);
    			}
    		}
    		if (rrn != null && rrn != "") {
    			sb.AppendFormat("TR{0:D2}{1}", rrn.Length, rrn);
    		}
    		return sb.ToString();
    	}

    	public virtual string FOPL {
    		get {
    			if (!HasMappedForms) {
    				return null;
    			}
    			var sb = new StringBuilder();
    			sb.Append("FOPL");
    			// Max cannot run on an empty sequence here, because HasMappedForms already found a
    			// slot with a nonzero id. Every slot up to the highest mapped one writes its id,
    			// and unmapped slots write 00. For example, xpf_map[1]=3 gives "FOPL0003", which
    			// the padding below extends to "FOPL00030000".
    			for (int i=0, imax=Enumerable.Where(Enumerable.Range(0, max_PFs), j=>xpf_map[j]!=0).Max(); i<=imax; i++) {
    				sb.AppendFormat("{0:D2}", xpf_map[i]);
    			}
    			while (sb.Length < 12) {
    				sb.Append("00");
    			}
    			return sb.ToString();
    		}
    	}
    }


    internal static class regasm {
    	public static void onregister(Type T) {
    		Console.WriteLine("ComRegisterFunction({0})", T.FullName);
    		string clsid = T.GetAttribute<GuidAttribute>().Value.Trim('{', '}');
    		string progid = new System.Runtime.InteropServices.RegistrationServices().GetProgIdForType(T);
    		var assemblyversion = T.Assembly.GetName().Version;
    		// The tripled braces put literal braces around the bare GUID, so the path reads
    		// CLSID\{guid}\InprocServer32\version.
    		string InprocServerKey = @"CLSID\{{{0}}}\InprocServer32\{1}".FormatWith(clsid, assemblyversion);
    		Console.WriteLine("registering {0} ({1}, {2}bit)", progid, clsid, 8*IntPtr.Size);
    		// The key is opened for writing. If it does not exist, nothing is changed.
    		using (var InprocServerRegistryKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(InprocServerKey, true)) {
    			if (InprocServerRegistryKey != null) {
    				InprocServerRegistryKey.SetValue("SupportedRuntimeVersions", "v4.0;v2.0.50727");
    			}
    		}
    	}

    	public static void onunregister(Type T) {
    		string clsid = T.GetAttribute<GuidAttribute>().Value.Trim('{', '}');
    		string progid = new System.Runtime.InteropServices.RegistrationServices().GetProgIdForType(T);
    		var assemblyversion = T.Assembly.GetName().Version;
    		string InprocServerKey = @"CLSID\{{{0}}}\InprocServer32\{1}".FormatWith(clsid, assemblyversion);
    		Console.WriteLine("unregistering {0} ({1})", progid, clsid);
    		using (var InprocServerRegistryKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(InprocServerKey, true)) {
    			if (InprocServerRegistryKey != null) {
    				// Removes the value that onregister wrote.
    				InprocServerRegistryKey.DeleteValue("SupportedRuntimeVersions");
    			}
    		}
    	}
    }

    internal static partial class convert {
    	/// <summary>
    	/// A null tax becomes six zeros. Otherwise the result is the short name, the numeric type
    	/// and the rate padded to four digits.
    	/// </summary>
    	public static string ToFISCparam(this tax t) { return t==null ? "000000" : "{0}{1}{2:D4}".FormatWith(t.shortName, (int)t.type, toInt32(t.rate, 4, 2)); }

    	/// <summary>
    	/// Index 0 maps to '0' and indexes 1–8 map to Cyrillic letters. Any other index throws
    	/// IndexOutOfRangeException.
    	/// </summary>
    	internal static char vat(this int index) {
    		return "0АБВГДЕЖЗ"[index];
    	}

    	/// <summary>
    	/// Accepts a level either as 1–4 or as the QR recovery percentage 7, 15, 25 or 30. Any
    	/// other value falls back to M.
    	/// </summary>
    	internal static ErrorCorrectionLevel toErrorCorrectionLevel(int error_correction_level) {
    		switch (error_correction_level) {
    			case 1:  case 7:  return ErrorCorrectionLevel.L;
    			case 2:  case 15: return ErrorCorrectionLevel.M;
    			case 3:  case 25: return ErrorCorrectionLevel.Q;
    			case 4:  case 30: return ErrorCorrectionLevel.H;
    			default:          return ErrorCorrectionLevel.M;
    		}
    	}

    }

    /// <summary>
    /// Through CreateCommand, a positive sum produces AVNS and a negative sum produces mAVN.
    /// </summary>
    [XPaymentAdjustmentType(XPaymentAdjustmentType.Advance)]
    internal sealed class Advance : XPaymentAdjustment
    {
    	internal Advance() {}

    	public override string ToString() { return "Авансовый платёж"; }

    	protected override string Команда_для_зачисления { get { return "AVNS"; } }
    	protected override string Команда_для_оплаты { get { return "mAVN"; } }
    }

    /// <summary>
    /// Maps a device factory number, a shift number and a hash to an article code. Every access
    /// locks storage.
    /// </summary>
    internal class article_code_cache {
    	public article_code_cache() {
    	}

    	internal bool TryGetValue(Hash hash, CONf conf, out int article_code) {
    		var k = new key(conf, hash);
    		lock (storage) {
    			return storage.TryGetValue(k, out article_code);
    		}
    	}

    	/// <summary>
    	/// Dictionary.Add throws if the key is already present. After the add, entries for the same
    	/// device under any other shift number are dropped, so each device keeps only the codes of
    	/// one shift.
    	/// </summary>
    	internal void Add(Hash hash, CONf conf, int article_code) {
    		var k = new key(conf, hash);
    		lock (storage) {
    			storage.Add(k, article_code);
    			remove_expired(k.factoryNumber, k.ZNumber);
    		}
    	}

    	#pragma warning disable 1591

    	/// <summary>
    	/// When the shift is closed, ZNumber is the next number. For example, Znumber 41 while
    	/// closed gives 42, so codes added after closing belong to the coming shift.
    	/// </summary>
    	private class key {
    		public readonly string factoryNumber;
    		public readonly int ZNumber;
    		public readonly Hash hash;

    		public key(CONf conf, Hash hash) {
    			factoryNumber = conf.Factory_Number;
    			if (conf.IsSmenaClosed) {
    				ZNumber = (int)conf.Znumber + 1;
    			} else {
    				ZNumber = (int)conf.Znumber;
    			}
    			this.hash = hash;
    		}

    		public override int GetHashCode() {
    			return factoryNumber.GetHashCode() ^ ZNumber*17 ^ hash.GetHashCode();
    		}

    		public override bool Equals(object obj) {
    			if (obj is key) {
    				key k = (key)obj;
    				return k.factoryNumber == factoryNumber && k.ZNumber == ZNumber && k.hash == hash;
    			}
    			return false;
    		}
    	}

    	private void remove_expired(string factoryNumber, int znumber) {
    		foreach (var k in storage.Keys.Where(k=>k.factoryNumber == factoryNumber && k.ZNumber != znumber).ToArray()) {
    			storage.Remove(k);
    		}
    	}

    	private readonly Dictionary<key, int> storage = new Dictionary<key, int>();
    }

    internal static class CommandBuilder {
    	public static string FreeTextLine(
    			int   PlaceBeforeFiscalPart,
    			int   PrintOnJornal,
    			int   UseBoldStyle,
    			string TextMessage) {
    		// The flag is inverted: passing 0 sets PB to 1. The journal flag is normalised to 0 or
    		// 1, while the bold flag is passed through unchanged.
    		int PB = PlaceBeforeFiscalPart == 0 ? 1 : 0;
    		int OJ = PrintOnJornal         == 0 ? 0 : 1;
    		int BS = UseBoldStyle;
    		// A null message is passed through as null. A longer message is cut to
    		// Consts.MaxLineLength.
    		return build("TEXT{0}{1}{2}{3}", PB, OJ, BS, TextMessage == null || TextMessage.Length <= Consts.MaxLineLength ? TextMessage : TextMessage.Substring(0, Consts.MaxLineLength));
    	}

    	private static string build(string fmt, params object[] parameters) {
    		return string.Format(EkkrFormatProvider.Instance, fmt, parameters);
    	}

    	#pragma warning disable 1591
    	/// <summary>
    	/// The format indexes start at 1, so a null fills index 0. Type 0 writes 0 as the type
    	/// character, types 1 and 13 write 'E' after checking for exactly 13 digits, and types 2
    	/// and 128 send the Code 128 encoding.
    	/// </summary>
    	public static string PrintBarcode(int BarcodeType, int PlaceBelowFiscalPart, int PrintOnJornal, string Barcode) {
    		int PB = PlaceBelowFiscalPart == 0 ? 0 : 1;
    		switch (BarcodeType) {
    			case 0:        return build("PCOD{1:D1}{2:D1}{3:G1}{4}", null, PB, PrintOnJornal, 0, Barcode);
    			case 1: case 13:
    				if (Barcode.Length != 13 || !Barcode.All(char.IsDigit)) {
    					throw new ArgumentException("Недопустиный штрихкод EAN13: "+Barcode);
    				}
    				return build("PCOD{1:D1}{2:D1}{3:G1}{4}", null, PB, PrintOnJornal, 'E', Barcode);
    			case 2: case 128:
    				return build("PCOD{1:D1}{2:D1}0{3}", null, PB, PrintOnJornal, encode128b(Barcode));
    			default:       throw new NotSupportedException();
    		}
    	}

    	/// <summary>
    	/// Each printable ASCII character from space to '~' becomes its Code 128 set B value, c-32,
    	/// preceded by Start B (104). For example, "A" gives bytes 104 and 33, which is the string
    	/// "h!". Any other character throws NotSupportedException once ToArray runs.
    	/// </summary>
    	private static string encode128b(string barcode) {
    		var values  = barcode.Select(c => {
    			if (c>=' ' && c<= '~') {
    				return (byte)(c-32);
    			}
    			throw new NotSupportedException();
    		});
    		var with_start = Enumerable.Repeat((byte)104, 1).Concat(values);
    		return Encoding.ASCII.GetString(with_start.ToArray());
    	}
    }

    /// <summary>
    /// Accepts only negative sums. With a positive sum, CreateCommand throws NotSupportedException
    /// from the property before its own check.
    /// </summary>
    internal sealed class GoodsSold : XPaymentAdjustment
    {
    	protected override string Команда_для_зачисления { get { throw new NotSupportedException(); } }
    	protected override string Команда_для_оплаты { get { return "BAAR"; } }
    }

    /// <summary>
    /// The mirror of GoodsSold: it accepts only positive sums.
    /// </summary>
    internal class RAdvance : XPaymentAdjustment {
    	protected override string Команда_для_зачисления { get { return "BAAV"; } }
    	protected override string Команда_для_оплаты { get { throw new NotSupportedException(); } }
    }

    internal class UploadImageScriptGenerator
    {
    	private readonly maria_internal maria_internal;

    	public UploadImageScriptGenerator(maria_internal maria_internal) {
    		this.maria_internal = maria_internal;
    	}

    	/// <summary>
    	/// This is an iterator, so the size checks also run only when enumeration starts. It yields
    	/// a size header first and then one GCLN line per pixel row.
    	/// </summary>
    	public IEnumerable<string> Script(Bitmap image, int zoom_x, int zoom_y) {
    		if (image.Width > 160) throw new ArgumentOutOfRangeException("Ширина картинки не может превышать 160");
    		if (image.Height > 160) throw new ArgumentOutOfRangeException("Высота картинки не может превышать 160");
    		// The row width is rounded up to whole bytes and the image is centred within it. For
    		// example, width 100 gives 13 bytes, 104 bits and an offset of 2.
    		var row_bytes = (image.Width + 7) / 8;
    		var row_bits = row_bytes*8;
    		var offset = (row_bits - image.Width)/2;
    		yield return "GCSZ{1:D2}{2:D2}{3:D3}{4:D3}".FormatWith(null, row_bytes, zoom_x, image.Height, zoom_y);
    		for (int y=0; y<image.Height; y++) {
    			var bits = new BitArray(row_bits);
    			// The row is locked as 32bpp ARGB, which lays out the bytes as blue, green, red,
    			// alpha. A pixel sets its bit when any colour byte is below 128, and alpha is
    			// ignored.
    			var data = image.LockBits(new Rectangle(0, y, image.Width, 1), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
    			var buf = new byte[data.Stride];
    			Marshal.Copy(data.Scan0, buf, 0, buf.Length);
    			image.UnlockBits(data);
    			for (int x=0; x<image.Width; x++) {
    				bits[offset + x] = buf[4*x] < 128 || buf[4*x+1] < 128 || buf[4*x+2] < 128;
    			}
    			yield return "GCLN" + hex(bits);
    		}
    	}

    	/// <summary>
    	/// Each group of four bits becomes one hex digit, most significant bit first, so the bits
    	/// 1010 give 'A'. Rows are a multiple of 8 bits, so no bits are left over.
    	/// </summary>
    	private static string hex(BitArray bits) {
    		var h = new char[bits.Length / 4];
    		for (int k=0, m=0; k<h.Length; k++) {
    			int x = 0;
    			if (bits[m++]) x += 8;
    			if (bits[m++]) x += 4;
    			if (bits[m++]) x += 2;
    			if (bits[m++]) x += 1;
    			h[k] = "0123456789ABCDEF"[x];
    		}
    		return new string(h);
    	}
    }

    [AttributeUsage(AttributeTargets.Class)]
    internal sealed class XPaymentAdjustmentTypeAttribute : Attribute {
    	public readonly XPaymentAdjustmentType Value;
    	public XPaymentAdjustmentTypeAttribute(XPaymentAdjustmentType value) { Value = value; }
    }

    internal abstract class XPaymentAdjustment
    {
    	protected abstract string Команда_для_зачисления { get; }
    	protected abstract string Команда_для_оплаты { get; }

    	/// <summary>
    	/// Zero is rejected outright. The sign picks the command, and a command that is not exactly
    	/// four characters is refused.
    	/// </summary>
    	internal string CreateCommand(int sum, string description, int vat1, int vat2) {
    		if (sum == 0) {
    			throw new ArgumentException("Недопустимая сумма");
    		}
    		var cmd = sum > 0 ? Команда_для_зачисления : Команда_для_оплаты;
    		if (cmd == null || cmd.Length != 4) {
    			throw new InvalidOperationException("Операция недопустима в текущем контексте: " + this);
    		}
    		string d = null;
    		if (description != null) {
    			d = description.Length > 128 ? description.Substring(0, 128) : description;
    		}

    		char VAT1 = convert.vat(vat1);
    		char VAT2 = convert.vat(vat2);

    		// For example, Advance with sum -1500, vat1 1, vat2 0 and description "x" gives
    		// "mAVN000001500А0x". Math.Abs throws OverflowException for int.MinValue.
    		return string.Format(EkkrFormatProvider.Instance, "{0}{1:D9}{2}{3}{4}", cmd, Math.Abs(sum), VAT1, VAT2, d);
    	}
    }
    #pragma warning restore 1591, 1573
}
