/*
 * Serves a four-character verification image: a random code is stored in session under
 * validationCode and then drawn as a JPEG that replaces the page's normal output.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;

namespace view.view
{
    public class validationCode : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string sCode = createRandomCode(4);

            Session["validationCode"] = sCode;

            createImage(sCode);
        }

        private string createRandomCode(int iCodeCount)
        {
            // The list holds 32 characters, with i, l, o and v left out, so the index range 0–31
            // covers it exactly.
            string allChar = "0,1,2,3,4,5,6,7,8,9,a,b,c,d,e,f,g,h,j,k,m,n,p,q,r,s,t,u,w,x,y,z";
            string[] allCharArray = allChar.Split(',');
            string randomCode = "";
            int iLast = -1;

            using (RNGCryptoServiceProvider rand = new RNGCryptoServiceProvider())
            {
                byte[] buffer = new byte[4];
                for (int i = 0; i < iCodeCount; i++)
                {
                    rand.GetBytes(buffer);
                    // Because 2^32 is a multiple of 32, the remainder picks each character with
                    // equal chance.
                    int temp = (int)(BitConverter.ToUInt32(buffer, 0) % 32);
                    // If a character would repeat the one before it, the whole code is rebuilt
                    // from scratch, so no two adjacent characters are equal; for example, drawing
                    // 7 and then 7 again discards the partial code.
                    if (iLast == temp)
                    {
                        return createRandomCode(iCodeCount);
                    }
                    iLast = temp;
                    randomCode += allCharArray[temp];
                }
            }

            return randomCode;
        }

        private void createImage(string sCheckCode)
        {
            // At 12 pixels per character, a four-character code gives a 48×20 bitmap.
            int imageWidth = sCheckCode.Length * 12;

            Bitmap image = new Bitmap(imageWidth, 20);
            Graphics g = Graphics.FromImage(image);
            Font f = new System.Drawing.Font("Arial", 10, System.Drawing.FontStyle.Bold);
            Brush b = new System.Drawing.SolidBrush(System.Drawing.Color.Gray);
            g.Clear(System.Drawing.Color.White);
            g.DrawString(sCheckCode, f, b, 3, 3);

            MemoryStream ms = new MemoryStream();
            image.Save(ms, ImageFormat.Jpeg);

            // Clearing buffered content first leaves only the JPEG bytes in the response.
            Response.ClearContent();
            Response.ContentType = "image/jpeg";
            Response.BinaryWrite(ms.ToArray());

            ms = null;

            g.Dispose();
            image.Dispose();
            image = null;
            b = null;
            f = null;
            g = null;
        }
    }
}
