/*
 * Encodes the "code" query value as a QR image, saves it as a JPEG under the application files
 * path and replies with a link to it. Without "code", it decodes the image named by "file" and
 * writes out its text. Both branches need a session whose sid is positive, and both report
 * failures as "error# " followed by the message.
 */
namespace view.addon {
	using System;
	using System.Web.UI;
	using System.Text;
	using System.Drawing;
	using System.Drawing.Imaging;
	using ThoughtWorks.QRCode.Codec;
	using ThoughtWorks.QRCode.Codec.Data;
	using colloaLib;
	
	public class qrCode : Page {
		protected void Page_Load(object sender, EventArgs e) {
			Icolloa_session colloa = (Icolloa_session)Session["colloa"];
			if (colloa == null || colloa.sid <= 0) {
				Response.Expires = -1;
				Response.Write("error# invalid session");
				return;
			}
			
			string qrCode = Request.QueryString["code"];
			
			if (qrCode != null) {
				try {
					string file;
					string name;
					if (Request.QueryString["file"] != null) {
						file = Request.QueryString["file"];
						name = Request.QueryString["file"];
						// A caller-chosen name is refused when its resolved path falls outside the
						// files path, so a value such as "..\x.jpg" cannot write above that root.
						if (!isWithinBase((string)Application["system.files.path"], file))
							throw new Exception("invalid file");
					} else {
						// Generated images go into a Year\Month subfolder written with unpadded
						// numbers, and the folder is created on first use.
						string dir = DateTime.Now.Year + "\\" + DateTime.Now.Month + "\\";
						
						// create dir
						if (!System.IO.Directory.Exists((string)Application["system.files.path"] + dir)) {
							System.IO.Directory.CreateDirectory((string)Application["system.files.path"] + dir);
						}
					
						// store to file
						file = dir + Guid.NewGuid() + ".jpg";
						name = "qrCode.jpg";
					}
					
					QRCodeEncoder qrEncoder = new QRCodeEncoder();
					qrEncoder.QRCodeEncodeMode = QRCodeEncoder.ENCODE_MODE.BYTE;
					// A scale of 4 draws each QR module 4 pixels wide; the text is encoded as
					// UTF-8 bytes with error correction level M.
					qrEncoder.QRCodeScale = 4;
					qrEncoder.QRCodeVersion = 0;
					qrEncoder.QRCodeErrorCorrect = QRCodeEncoder.ERROR_CORRECTION.M;
					Bitmap image = qrEncoder.Encode(qrCode, Encoding.UTF8);
					qrEncoder = null;
					
					using (System.IO.Stream stream = System.IO.File.Create((string)Application["system.files.path"] + file)) image.Save(stream, ImageFormat.Jpeg);
					image.Dispose();
					image = null;
					
					// The reply is a link that passes the display name and the root-relative
					// stored path to the file viewer.
					Response.Write("../view/file.aspx?name=" + name + "&amp;contentType=image%2Fjpeg&amp;file=" + file);
				} catch (Exception ex) {
					Response.Write("error# " + ex.Message);
				}
			} else {
				try {
					QRCodeDecoder qrDecoder = new QRCodeDecoder();
					// Decoding uses the same root-relative "file" value. A missing value resolves
					// to the root itself, which passes this check but then fails when opened as a
					// file and is reported as "error#".
					if (!isWithinBase((string)Application["system.files.path"], Request.QueryString["file"]))
						throw new Exception("invalid file");
					string file = (string)Application["system.files.path"] + Request.QueryString["file"];
					
					string text; using (System.IO.Stream stream = System.IO.File.OpenRead(file)) text = qrDecoder.decode(new QRCodeBitmapImage(new Bitmap(stream)), Encoding.UTF8);
					Response.Write(text);
				
					qrDecoder = null;
				} catch (Exception ex) {
					Response.Write("error# " + ex.Message);
				}
			}
		}
		
		/// <summary>
		/// Both paths are resolved with GetFullPath and the prefixes are compared ignoring case.
		/// The file is appended to basePath by plain concatenation, so basePath must end with a
		/// separator; an empty basePath falls back to the current directory. Example: base
		/// "D:\files\" with "a\..\..\x" resolves to "D:\x" and is refused.
		/// </summary>
		private static bool isWithinBase(string basePath, string file) {
			string root = System.IO.Path.GetFullPath(String.IsNullOrEmpty(basePath) ? "." + System.IO.Path.DirectorySeparatorChar : basePath);
			string full = System.IO.Path.GetFullPath((basePath ?? "") + (file ?? ""));
			return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}
	}
}
