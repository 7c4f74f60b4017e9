/*
 * For alarms, builds a PDF from an info page followed by any matching documents from DocPath, and
 * sends the raw bytes over TCP port 9100 to the address in the Printer setting. The constructor
 * only logs the configuration state; HandleAlert reads the Printer setting again for each alert,
 * and an empty or missing value skips printing. PrintPage and PrintFile send an existing PDF file
 * unchanged through the same printer path.
 */
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace ESPAService.Handler
{
	internal class PrintHandler : IAlertHandler
	{
		private readonly Log log;

		public PrintHandler(Log log)
		{
			this.log = log;
			// Without installed fonts (as on Linux) PDFsharp falls back to this resolver.
			GlobalFontSettings.FallbackFontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();

			// Only warns here; the check that actually skips printing is repeated in HandleAlert.
			if (ConfigurationManager.AppSettings["Printer"] == null || ConfigurationManager.AppSettings["Printer"].Equals(""))
			{
				log.Warning("PrintHandler: Printer disabled", Log.ID_PRINT, Log.CATEGORY_CONFIGURATION);
			}
			if (Directory.Exists(ConfigurationManager.AppSettings["DocPath"]))
			{
				log.Info("PrintHandler: Directory " + ConfigurationManager.AppSettings["DocPath"] +
					" configured and readable", Log.ID_PRINT, Log.CATEGORY_CONFIGURATION);
			}
			else
			{
				log.Info("PrintHandler: Directory " + ConfigurationManager.AppSettings["DocPath"] +
					" configured but does NOT exist!", Log.ID_PRINT, Log.CATEGORY_CONFIGURATION);
			}
		}

		public void HandleAlert(CookedESPAInfo e)
		{
			try
			{
				// Only type "Alarm" is printed; a null Type throws here and is logged by the
				// catch.
				if (e.Type.Equals("Alarm") && ConfigurationManager.AppSettings["Printer"] != null && !ConfigurationManager.AppSettings["Printer"].Equals(""))
				{
					PrintInfoPage(e);
				}
			}
			catch (Exception ex)
			{
				log.Error("Could not print document\n" + ex.ToString(), Log.ID_DATA, Log.CATEGORY_DATA);
			}
		}

		private void PrintPage(string path, string line)
		{
			// Here path is joined directly to the line, so it must end with a separator, unlike
			// the DocPath joins below, which use Path.Combine.
			string file = path + line + ".pdf";
			// Example: path "docs/" and line "5" try "docs/5.pdf", then "docs/05.pdf".
			if (!File.Exists(file))
			{
				log.Info("PrintHandler: File does not exist: " + file + " Trying with leading '0'",
					Log.ID_PRINT, Log.CATEGORY_DATA);
				file = path + "0" + line + ".pdf";
			}
			if (File.Exists(file))
			{
				PrintFile(file);
			}
			else
			{
				log.Info("PrintHandler: File does not exist: " + file, Log.ID_PRINT, Log.CATEGORY_DATA);
			}
		}

		private void PrintFile(string file)
		{
			try
			{
				// The file bytes are sent as they are, with no conversion.
				byte[] bytes = File.ReadAllBytes(file);
				SendBytesToPrinter(bytes);
			}
			catch (Exception ex)
			{
				log.Warning(
				  "PrintHandler: Print failed: " + file + ": " + ex,
				  Log.ID_PRINT, Log.CATEGORY_DATA);
			}
		}

		/// <summary>
		/// The Printer setting must be an IP literal, since IPAddress.Parse throws on a host name;
		/// nothing is read back from the printer.
		/// </summary>
		private static void SendBytesToPrinter(byte[] bytes)
		{
			// Open connection
			Socket socketS = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			socketS.NoDelay = true;
			using (Socket socket = socketS)
			{
				IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(ConfigurationManager.AppSettings["Printer"]), 9100);
				socket.Connect(endpoint);

				// Send data to printer 
				socket.Send(bytes);
			}
		}

		private void PrintInfoPage(CookedESPAInfo e)
		{
			// Create a new PDF document
			PdfDocument document = new PdfDocument();
			document.Info.Title = "BMA-Info Datum";

			// Create an empty page
			PdfPage page = document.AddPage();
			page.Size = PageSize.A4;

			// Get an XGraphics object for drawing
			XGraphics gfx = XGraphics.FromPdfPage(page);

			// Create a fonts for drawing the text to the PDF file.
			XFont titleFont = new XFont("Verdana", 15, XFontStyleEx.Regular);
			XFont font = new XFont("Verdana", 12, XFontStyleEx.Regular);

			// Text letzte Zeile
			int y = 50;
			// Labels go at y 90, 110, 130 and 150 below the header at 50; vOffset is the row step.
			int vOffset = 20;
			int leftpos1 = 40;
			int leftpos2 = 170;

			// Overall alarm info
			string header = ConfigurationManager.AppSettings["NotificationSubject"];
			gfx.DrawString(header, titleFont, XBrushes.Black, new XRect(30, y, page.Width, page.Height), XStringFormats.TopLeft);
			gfx.DrawString("Meldedatum:", font, XBrushes.Black, new XRect(leftpos1, y += 2 * vOffset, page.Width, page.Height), XStringFormats.TopLeft);
			gfx.DrawString("Meldelinie / Melder:", font, XBrushes.Black, new XRect(leftpos1, y += vOffset, page.Width, page.Height), XStringFormats.TopLeft);
			gfx.DrawString("Standort:", font, XBrushes.Black, new XRect(leftpos1, y += vOffset, page.Width, page.Height), XStringFormats.TopLeft);
			gfx.DrawString("Meldertyp:", font, XBrushes.Black, new XRect(leftpos1, y += vOffset, page.Width, page.Height), XStringFormats.TopLeft);
			// Reset so each value lands on the same row as its label, again at 90, 110, 130 and
			// 150.
			y = 50;
			gfx.DrawString(e.AlarmDate, font, XBrushes.Black, new XRect(leftpos2, y += 2 * vOffset, page.Width, page.Height), XStringFormats.TopLeft);
			gfx.DrawString(e.Line + " / " + e.Melder, font, XBrushes.Black, new XRect(leftpos2, y += vOffset, page.Width, page.Height), XStringFormats.TopLeft);
			gfx.DrawString(e.Location, font, XBrushes.Black, new XRect(leftpos2, y += vOffset, page.Width, page.Height), XStringFormats.TopLeft);
			// Info lands on the "Meldertyp:" row and is left out when null.
			if (e.Info != null)
			{
				gfx.DrawString(e.Info, font, XBrushes.Black, new XRect(leftpos2, y += vOffset, page.Width, page.Height), XStringFormats.TopLeft);
			}

			// Line approval
			AddPage(document, Path.Combine(ConfigurationManager.AppSettings["DocPath"], e.Line + ".pdf"));

			// Group approval
			AddPage(document, Path.Combine(ConfigurationManager.AppSettings["DocPath"], e.Line + "D.pdf"));

			// Sensor approval
			AddPage(document, Path.Combine(ConfigurationManager.AppSettings["DocPath"], "D" + e.Line + ".pdf"));

			// Generate PDF in memory and send it to the printer
			byte[] data;
			// 100 is only the starting capacity; the stream grows as needed.
			using (MemoryStream stream = new MemoryStream(100))
			{
				// False keeps the stream open so ToArray can read it afterwards.
				document.Save(stream, false);
				data = stream.ToArray();
			}

			try
			{
				// Only the exact text "true" turns this on; the PDF then goes to a fixed local
				// file instead of the printer.
				if (ConfigurationManager.AppSettings["DebugPDF"] == "true")
				{
					File.WriteAllBytes("c:\\temp\\test.pdf", data);
					log.Warning("Not writing to printer: DebugPDF aktivated", Log.ID_PRINT, Log.CATEGORY_CONFIGURATION);
				}
				else
				{
					SendBytesToPrinter(data);
				}
			}
			catch (Exception ex)
			{
				log.Warning(
				  "PrintHandler: Print failed: Infopage: " + ex,
				  Log.ID_PRINT, Log.CATEGORY_DATA);
			}
		}

		private void AddPage(PdfDocument document, string file)
		{
			if (File.Exists(file))
			{
				try
				{
					// Import mode is needed so these pages can be added to another document.
					PdfDocument groupPage = PdfReader.Open(file, PdfDocumentOpenMode.Import);
					for (int i = 0; i < groupPage.PageCount; i++)
					{
						document.AddPage(groupPage.Pages[i]);
					}
					groupPage.Close();
				}
				catch (Exception ex)
				{
					// An unreadable document is left out; the info page is printed all the same.
					log.Warning(
					  "PrintHandler: Print failed: " + file + ": " + ex,
					  Log.ID_PRINT, Log.CATEGORY_DATA);
				}
			}
			else
			{
				// A missing document is normal; the info page is still printed without it.
				log.Info("PrintHandler: File does not exist: " + file, Log.ID_PRINT, Log.CATEGORY_DATA);
			}
		}

		/// <summary>
		/// Printing needs no completion step.
		/// </summary>
		public void ComCompleted()
		{
		}

		/// <summary>
		/// Configuration comes from app settings read on each alert, not from ConfigInformation.
		/// </summary>
		public void SetConfig(ConfigInformation c)
		{
		}
	}
}
