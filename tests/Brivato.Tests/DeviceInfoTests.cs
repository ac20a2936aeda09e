/*
 * Checks the information, settings, display, printing and low-level calls against this class's
 * Register fixture, mostly through what the register logs: each command, an arrow, then its
 * answers. The tests share that fixture, so one test reads totals before changing them, and others
 * put changed settings such as the key position and article mode back. The last two tests use an
 * EKKR connection and the printer message queue directly.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Brivato.Tests
{
	/// <summary>Barcodes, QR, logo and images; display; information; settings; low-level calls.</summary>
	public class DeviceInfoTests : IClassFixture<Register>
	{
		readonly Register register;

		public DeviceInfoTests(Register register) { this.register = register; }

		/// <summary>What the register is sent from here on, with its answers.</summary>
		StringWriter listen()
		{
			var log = new StringWriter();
			// Each call replaces the device log, so only traffic after it is captured; the
			// synchronized wrapper serializes writes into the shared StringWriter.
			register.Device.Log = TextWriter.Synchronized(log);
			return log;
		}

		static long attribute(string xml, string name)
		{
			// Expects exactly one child element under the root, since Single throws otherwise, and
			// parses the attribute as a long.
			return long.Parse(XDocument.Parse(xml).Root.Elements().Single().Attribute(name).Value);
		}

		[Fact]
		public void Barcodes_a_qr_code_the_logo_and_an_image_are_printed()
		{
			var app = register.Connect<M301ManagerApplication>();
			var log = listen();
			byte[] png;
			// Draws a 40 by 20 white picture with a black circle 20 across. It is kept as PNG
			// bytes and as a temporary file, so both the byte and the path calls get it.
			using (var picture = new Bitmap(40, 20))
			using (var g = Graphics.FromImage(picture))
			using (var s = new MemoryStream())
			{
				g.Clear(Color.White);
				g.FillEllipse(Brushes.Black, 10, 0, 20, 20);
				picture.Save(s, ImageFormat.Png);
				png = s.ToArray();
			}
			var file = Path.GetTempFileName();
			File.WriteAllBytes(file, png);

			// Text alone and text with format and placement answer true, while the four-argument
			// form answers 1.
			Assert.True(app.PrintBarcode("4820000000000"));
			Assert.True(app.PrintBarcode("AB-1", BarcodeFormat.Code128, BarcodePlacement.BeforeContent));
			Assert.Equal(1, app.PrintBarcode(0, 1, 1, "12345"));
			Assert.Equal(1, app.PrintQR("https://example.org/receipt/1", 30, 4));
			Assert.Equal(OperationResult.Success, app.SetLogo(png));
			Assert.Equal(OperationResult.Success, app.SetLogoFromFile(file, true));
			Assert.Equal(OperationResult.Success, app.ClearLogo());
			Assert.Equal(1, app.UploadImage(png, 2, 3));
			Assert.Equal(1, app.LoadImageFrom(file));
			Assert.Equal(1, app.PrintImage(1));
			File.Delete(file);

			var sent = log.ToString();
			// The default barcode text follows the command prefix unchanged.
			Assert.Contains("PCOD10E4820000000000 => WAIT | DONE", sent);
			// Tracing "AB-1": the start gives h, A (65) becomes 33, an exclamation mark, B (66)
			// becomes 34, a double quote, the hyphen (45) becomes 13, a carriage return, and 1
			// (49) becomes 17.
			Assert.Contains("PCOD000h!\"\r\u0011 => WAIT | DONE", sent);	// Code 128 B: start 104, then each character less 32
			Assert.Contains("PCOD11012345 => WAIT | DONE", sent);
			Assert.Contains("GCPR100 => WAIT | DONE", sent);
			// Exactly two logged lines start with this command and its answer.
			Assert.Equal(2, sent.Split('\n').Count(l => l.StartsWith("AUPC020 => WAIT | DONE")));
			Assert.Contains("GCSZ0502020003 => WAIT | DONE", sent);
			Assert.Contains("GCPR000 => WAIT | DONE", sent);
			app.Done();
		}

		[Fact]
		public void Text_and_sums_go_to_the_customer_displays()
		{
			var app = register.Connect<M301ManagerApplication>();
			var log = listen();

			Assert.Equal(1, app.PutToDisplay("Сума", "12,5"));
			Assert.Equal(1, app.PutToDisplay("Дякуємо"));
			Assert.Equal(1, app.PutSumToDisplay(1234, 3));
			Assert.Equal(1, app.PutToExternalDisplay("Разом 12.34", 1));

			var sent = log.ToString();
			// The display field is ten characters. "12,5" loses its comma and is right-aligned as
			// seven spaces and 125. Дякуємо, seven letters, is left-aligned with three spaces, and
			// the sum 1234 gets six spaces before it.
			Assert.Contains("DISp22       125 => WAIT | DONE", sent);
			Assert.Contains("DISp20Дякуємо    => WAIT | DONE", sent);
			Assert.Contains("DISp33      1234 => WAIT | DONE", sent);
			// The external display text arrives after a form-feed character.
			Assert.Contains("DIsp\fРазом 12.34 => WAIT | DONE", sent);
			app.Done();
		}

		[Fact]
		public void The_information_calls_read_back_what_the_register_did()
		{
			var app = register.Connect<M301ManagerApplication>();
			// Both totals are read before the sale, since other tests in this class may already
			// have moved cash or sold.
			var cash = attribute(app.GetCashInfoXML(), "income");
			var sold = attribute(app.GetFiscalInfoXML(), "tax1_total");

			Assert.Equal(1, app.MoveCash(0, 5000));
			Assert.Equal(1, app.OpenCheck());
			Assert.Equal(2500, app.FiscalLine("Батон", 2, 1250, 0, 1, 0, 301));
			// The dividual quantity 250 at price 3000 gives 750, so 250 counts as a quarter unit.
			// With the 2500 above, the check totals 3250.
			Assert.Equal(750, app.FiscalLine("Сир ваговий", 250, 3000, 1, 1, 0, 302));
			Assert.Equal(3250, app.CloseCheck());

			Assert.Equal(cash + 5000, attribute(app.GetCashInfoXML(), "income"));
			Assert.Equal(sold + 3250, attribute(app.GetFiscalInfoXML(), "tax1_total"));
			var bread = XDocument.Parse(app.GetArticleInfoXML(301)).Root.Element("article");
			Assert.Equal("Батон", (string)bread.Attribute("name"));
			// Integer division by 10000 turns the sold quantity into the two pieces sold here.
			Assert.Equal(2, (int)bread.Attribute("soldqty") / 10000);
			Assert.Equal("0", (string)bread.Attribute("dividual"));
			Assert.Equal("1", (string)XDocument.Parse(app.GetArticleInfoXML(302)).Root.Element("article").Attribute("dividual"));
			Assert.Equal(app.LastCheckNumber, attribute(app.GetDocumentsInfoXML(), "last_check_num"));
			Assert.Equal(app.LastCheckNumber + 1, app.NextCheckNumber);
			Assert.Equal(app.LastDocumentNumber + 1, app.NextDocumentNumber);
			Assert.Contains("<tax index=\"1\" date=", app.GetTaxesInfoXML());
			Assert.Contains("value=\"20.00\"", app.GetTaxesInfoXML());
			Assert.Contains("SerialNumber=\"" + app.GetPrinterSerialNumber() + "\"", app.GetPrinterConfigXML());
			Assert.StartsWith(app.GetPrinterSerialNumber(), app.GetPrinterConfig());
			// The time has fourteen characters; the settings test finds hours and minutes from
			// index 8.
			Assert.Equal(14, app.GetPrinterTime().Length);
			Assert.Equal(1, app.GetPrinterKeyPosition());
			Assert.Equal(0, app.GetPortNumber());
			Assert.Equal(2, app.ArticleMode);
			// Matches the assembly version 4.1.0.0.
			Assert.StartsWith("4.1.", app.Version);
			app.Done();
		}

		[Fact]
		public void Settings_are_taken_and_read_back()
		{
			var app = register.Connect<M301ManagerApplication>();

			Assert.Equal(1, app.SetCheckHeadLine("ТОВ \"Стенд\""));
			Assert.Equal(1, app.SetCheckBottomLine("Дякуємо за покупку"));
			Assert.Equal(1, app.SetCheckBottomLineEx(1, 0, 2, "Чекаємо знову"));
			Assert.Equal(1, app.SetInternalTime(9, 30, 0));
			// After setting 9:30:00, the time from index 8 starts with 0930.
			Assert.StartsWith("0930", app.GetPrinterTime().Substring(8));
			Assert.Equal(1, app.SetTableMode(1));
			Assert.Equal(1, app.SetContinousPaperPrintMode(0));
			Assert.Equal(1, app.SetCheckMessagesMode(2));
			Assert.Equal(1, app.SetDiscountPrintMode(1));
			Assert.Equal(1, app.SetDiscountUpcountTotalsName("Знижки", "Надбавки"));
			Assert.Equal(1, app.SetLinePrintingOn());
			Assert.Equal(1, app.SetOnSaleTaxes(1));
			Assert.Equal(1, app.SetOnSaleTaxesPrintMode(0));
			Assert.Equal(1, app.SetDeptAlias("Бакалія"));
			Assert.Equal(1, app.SetVirtualPrinterKeyPosition(3));
			Assert.Equal(3, app.GetPrinterKeyPosition());
			// Puts the key back to 1, the position the information test expects.
			Assert.Equal(1, app.SetVirtualPrinterKeyPosition(1));
			Assert.Equal(OperationResult.Success, app.SetExtendedPaymentName(4, "Картка лояльності"));
			Assert.Equal(new long[] { 0, 0 }, app.GetExtendedPaymentTotals(4, true));
			Assert.Equal(OperationResult.Success, app.SetMaxRounding(7));
			Assert.Equal(7, app.GetMaxRounding());
			// The article mode changes come right after a Z report, and mode 2, which the
			// information test expects, is set back at the end.
			Assert.Equal(1, app.ZReport());
			Assert.Equal(1, app.SetArticleMode(0));
			Assert.Equal(0, app.ArticleMode);

			// the M304 stays in the mode set, and the receipt's lines go in that mode's command
			var log = listen();
			Assert.Equal(1, app.OpenCheck());
			Assert.Equal(1, app.SetDoubledTaxCalcMode(1, 5));
			Assert.Equal(OperationResult.Success, app.EnableRounding());
			Assert.Equal(OperationResult.Success, app.SetRRN("RRN000123"));
			Assert.Equal(1000, app.FiscalLine("Кава", 1, 1000, 0, 1, 0, 401));
			Assert.Equal(1000, app.CloseCheck());
			// The RRN is answered COMP rather than DONE. With article mode 0 the line goes out as
			// FISC with the goods name, and no ARMO command is logged.
			Assert.Contains("NLPRАД => WAIT | DONE", log.ToString());
			Assert.Contains("RRN000123 => WAIT | COMP", log.ToString());
			Assert.Contains("\nFISCКава", log.ToString());
			Assert.DoesNotContain("\nARMO", log.ToString());
			Assert.Equal(1, app.ZReport());
			Assert.Equal(1, app.SetArticleMode(2));
			app.Done();
		}

		[Fact]
		public void Low_level_calls_pass_commands_and_answers_through()
		{
			var app = register.Connect<M301ManagerApplication>();

			// Passthrough answers every message for the command in order; PassthroughGetValue
			// answers only the value, 88 characters for CCAS.
			Assert.Equal(new[] { "WAIT", "SOFTCOMMAN", "READY" }, app.Passthrough("ZZZZ"));
			Assert.Equal(88, app.PassthroughGetValue("CCAS").Length);
			Assert.Equal(1, app.LowSendMessageToPrinter("GLCN"));	// an answer without the time, so its frame is the same each run
			// Four reads with a one-minute timeout collect the GLCN answer and the three status
			// messages, and the second message read is the GLCN value.
			var answers = Enumerable.Range(0, 4).Select(i => app.LowGetNextPendingPrinterMessage(60000)).ToList();

			Assert.Equal(new[] { "WAIT", "DONE", "READY" }, answers.Where(m => !m.StartsWith("GLCN")));
			Assert.Matches("^GLCN[0-9]+$", answers[1]);
			app.Done();
		}

		[Fact]
		public void The_raw_answer_is_read_from_an_answer_declared_as_a_class()
		{
			var conn = new EKKR.Connection { Port = register.Address };
			conn.Open();

			// The raw answer string equals the EkkrAnswer of the typed answer class for the same
			// command.
			Assert.Equal(conn.GetValue("GLCN"), conn.GetValue<EKKR.Data.GLCN_T12>().EkkrAnswer);
			conn.Close();
		}

		[Fact]
		public void A_pending_answer_read_after_one_taken_at_once_is_waited_for()
		{
			var queue = new Internal.PrinterMessageQueue("GLCN");
			queue.Enqueue(EKKR.ResponseMessage.WAIT);
			// With a zero timeout, the WAIT already queued comes back at once.
			Assert.Equal("WAIT", queue.DequeueOrNull(0));

			System.Threading.Tasks.Task.Delay(200).ContinueWith(_ => queue.Enqueue(EKKR.ResponseMessage.DONE));
			// DONE is queued 200 ms later from another task, and the ten-second read waits for it.
			Assert.Equal("DONE", queue.DequeueOrNull(10000));
		}
	}
}
