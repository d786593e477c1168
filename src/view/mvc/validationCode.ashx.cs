/*
 * Issues a 4-character image code for the login form. ProcessRequest stores the new code in the
 * ASP.NET session as "validationCode", where the login command compares it against the posted
 * value. It then renders the code as a small JPEG.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.SessionState;

namespace view.mvc
{
    public class validationCode : IHttpHandler,IRequiresSessionState
    {

        public void ProcessRequest(HttpContext context)
        {
            String checkCode = createRandomCode(4);
            context.Session["validationCode"]=checkCode;
            createImage(context,checkCode);
        }

        public bool IsReusable
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Draws each character from a 32-symbol set using a cryptographic generator. Since 256 is
        /// a multiple of 32, byte % 32 picks each symbol with equal chance.
        /// </summary>
        private String createRandomCode(int iCodeCount)
        {
            String allChar = "0,1,2,3,4,5,6,7,8,9,a,b,c,d,e,f,g,h,j,k,m,n,p,q,r,s,t,u,w,x,y,z";

            String[] allCharArray = allChar.Split(',');
            String randomCode = "";
            int temp = -1;

            System.Security.Cryptography.RandomNumberGenerator rand = System.Security.Cryptography.RandomNumberGenerator.Create();
            byte[] randomByte = new byte[1];
            for(int i = 0;i < iCodeCount;i++) {
                rand.GetBytes(randomByte);
                int t = randomByte[0] % 32;
                // Two equal adjacent characters restart the whole code with a new generator, so
                // "a7a3" can come out but "aa73" cannot.
                if(temp==t) {
                    rand.Dispose();
                    return createRandomCode(iCodeCount);
                }
                temp = t;
                randomCode += allCharArray[t];
            }
            rand.Dispose();
            rand = null;

            return randomCode;
        }

        private void createImage(HttpContext context,String sCheckCode)
        {
            // 12 pixels per character, so a 4-character code gives a 48 by 20 bitmap.
            int iwidth = sCheckCode.Length*12;

            System.Drawing.Bitmap image= new System.Drawing.Bitmap(iwidth,20);
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(image);

            System.Drawing.Font f = new System.Drawing.Font("Arial",10,(System.Drawing.FontStyle.Bold));
            System.Drawing.Brush b = new System.Drawing.SolidBrush(System.Drawing.Color.Gray);

            g.Clear(System.Drawing.Color.White);
            g.DrawString(sCheckCode,f,b,3,3);

            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            image.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
            // Any content already buffered is removed so the response holds only the JPEG bytes.
            context.Response.ClearContent();
            context.Response.ContentType = "image/jpeg";
            context.Response.BinaryWrite(ms.ToArray());
            ms = null;

            g.Dispose();
            image.Dispose();
            image=null;

            b=null; f=null; g=null;
        }
    }
}
