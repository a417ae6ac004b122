/*
 * Helpers for text shown in HTML pages, for uploaded file names and for form input. They escape
 * text on its way in and out, clean or replace an upload's file name, check the shape of an email
 * address, and pick an icon image name from a file's extension. The class holds no state, so the
 * methods can be called in any order on any instance. Each method reads the input's Length first,
 * so a null argument throws a NullReferenceException.
 */
using System;


namespace myUDF_Class
{
	public class Class_MyUDF
    {
		public Class_MyUDF()
		{

		}

        //****************************************************
        //NORMALIZZA TESTO MAILING IN
        public String NormalizzaTestoMailingIN(String cText)
        {
            // An empty string is returned unchanged.
            if (cText.Length > 0)
            {
                // Only the apostrophe is encoded, while entity-encoded angle brackets and quotes
                // are decoded back to raw characters. For example, "&lt;b&gt;it's" becomes
                // "<b>it&#39;s".
                cText = cText.Replace("'", "&#39;");
                cText = cText.Replace("&lt;", "<");
                cText = cText.Replace("&gt;", ">");
                cText = cText.Replace("&quot;", "\"");
            }

            return cText;
        }

        //****************************************************
        //NORMALIZZA TESTO IN
        public String NormalizzaTestoIN(String cText)
        {
            if (cText.Length > 0)
            {
                // Only Windows CRLF pairs become "<br/>", so a lone "\n" passes through unchanged.
                // For example, "a'b\r\nc" gives "a&#39;b<br/>c".
                cText = cText.Replace("'", "&#39;");
                cText = cText.Replace("\r\n", "<br/>");
            }
            
            return cText;
        }

        //****************************************************
        //NORMALIZZA TESTO OUT
        public String NormalizzaTestoOUT(String cText)
        {
            if (cText.Length > 0)
            {
                // "<br/>" must be turned back into CRLF before "<" and ">" are escaped. Otherwise
                // it would already be "&lt;br/&gt;" and never match. This reverses
                // NormalizzaTestoIN, so "a&#39;b<br/>c" comes back as "a'b\r\nc" with no tags left
                // to escape.
                cText = cText.Replace("<br/>", "\r\n");
                cText = cText.Replace("&#39;", "'");
                cText = cText.Replace("<", "&lt;");
                cText = cText.Replace(">", "&gt;");
                cText = cText.Replace("\"", "&quot;");
            }
          
            return cText;
        }

        //****************************************************
        //NORMALIZZA NOME FILE
        public String NomalizzaNomeFile(String cNomeFile){
            // An empty new name sends the call to the character-filtering branch of the overload
            // below.
            return NomalizzaNomeFile(cNomeFile,"");
        }
        public String NomalizzaNomeFile(String cNomeFile,String cNewName)
        {
            String cReturn = "";
            // A non-empty new name takes priority over filtering. A null new name throws here.
            if (cNewName.Length > 0) 
            {
                // Keeps the extension from the last dot, e.g. ("photo.v2.png", "A17") gives
                // "A17.png". A name with no dot gives the new name alone.
                return cNewName + (cNomeFile.LastIndexOf(".") >= 0 ? cNomeFile.Substring(cNomeFile.LastIndexOf(".")) : "");
            } 
            else 
            {
                if (cNomeFile.Length > 0)
                {
                    // Each single character is tested on its own. Anything outside ASCII letters,
                    // digits, dot and underscore is dropped, including spaces and hyphens, so "my
                    // file-1.png" gives "myfile1.png".
                    System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex(@"[A-Za-z0-9._]");
                    String cCar = "";

                    for (int i = 0; i < cNomeFile.Length; i++)
                    {
                        cCar = cNomeFile.Substring(i, 1);
                        if (rx.Match(cCar).Success) cReturn += cCar;
                    }
                }
                if (cReturn.Length == 0) 
                {
                    // Used when nothing survives the filter, e.g. an empty name or one made only
                    // of accented letters. The extension is always .jpg, whatever the upload was.
                    // "HH" is the 24-hour clock, so 14:05:09 on 3 March 2024 gives
                    // "20240303140509.jpg".
                    cReturn = System.DateTime.Now.ToString("yyyyMMddHHmmss") + ".jpg";
                }        
                return cReturn;
            }
        }

        //****************************************************
        //CONTROLLO EMAIL
        public bool CheckEmail(String cEmail)
        {
            bool bReturn = false;
            if (cEmail.Length > 0)
            {
                System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex(@"^[\w-\.]+@([\w-]+\.)+[\w-]{2,4}$");
                if (rx.Match(cEmail).Success)
                {
                    bReturn = true;
                }
            }
            return bReturn;
        }

        //****************************************************
        //Tipo file
        public String TipoFile(String cFile)
        {
            // This default is returned for an empty name or when no listed extension occurs
            // anywhere in it.
            String cReturn = "FileXXX.png";
            if (cFile.Length > 0)
            {
                cFile = cFile.ToUpper();
                // The name is upper-cased first, so matching ignores case. IndexOf > 0 matches the
                // extension anywhere after the first character, not only at the end:
                // "report.pdf.bak" gives FilePDF.png, while ".pdf" alone sits at index 0 and keeps
                // the default.
                if (cFile.IndexOf(".JPG") > 0)
                {
                    cReturn = "FileJPG.png";
                }
                if (cFile.IndexOf(".GIF") > 0)
                {
                    cReturn = "FileGIF.png";
                }
                if (cFile.IndexOf(".BMP") > 0)
                {
                    cReturn = "FileBMP.png";
                }
                if (cFile.IndexOf(".JP2") > 0)
                {
                    cReturn = "FileJP2.png";
                }
                if (cFile.IndexOf(".PNG") > 0)
                {
                    cReturn = "FilePNG.png";
                }
                if (cFile.IndexOf(".TIF") > 0)
                {
                    cReturn = "FileTIF.png";
                }
                if (cFile.IndexOf(".ZIP") > 0)
                {
                    cReturn = "FileZIP.png";
                }
                if (cFile.IndexOf(".RAR") > 0)
                {
                    cReturn = "FileRAR.png";
                }
                if (cFile.IndexOf(".PDF") > 0)
                {
                    cReturn = "FilePDF.png";
                }
                if (cFile.IndexOf(".TXT") > 0)
                {
                    cReturn = "FileTXT.png";
                }
                // ".HTML" is tested before ".HTM" inside an if/else because ".HTM" is a prefix of
                // ".HTML". Without the else, an .html name would fall through to the HTM branch
                // and get the .png icon instead of the .gif one.
                if (cFile.IndexOf(".HTML") > 0)
                {
                    cReturn = "FileHTML.gif";
                }
                else if (cFile.IndexOf(".HTM") > 0)
                {
                    cReturn = "FileHTML.png";
                }
                // The checks are not exclusive and later matches overwrite earlier ones. ".DOC"
                // also matches ".DOCX", and "a.pdf.zip" ends as FilePDF.png because PDF is tested
                // after ZIP.
                if (cFile.IndexOf(".DOC") > 0)
                {
                    cReturn = "FileDOC.png";
                }
                if (cFile.IndexOf(".MDB") > 0)
                {
                    cReturn = "FileMDB.png";
                }
                if (cFile.IndexOf(".PPT") > 0)
                {
                    cReturn = "FilePPT.png";
                }
                if (cFile.IndexOf(".PUB") > 0)
                {
                    cReturn = "FilePUB.png";
                }
                if (cFile.IndexOf(".XLS") > 0)
                {
                    cReturn = "FileXLS.png";
                }
                if (cFile.IndexOf(".CTB") > 0)
                {
                    cReturn = "FileCTB.png";
                }
                if (cFile.IndexOf(".SDF") > 0)
                {
                    cReturn = "FileSDF.png";
                }
                if (cFile.IndexOf(".DXF") > 0)
                {
                    cReturn = "FileDXF.png";
                }
                if (cFile.IndexOf(".EPRT") > 0)
                {
                    cReturn = "FileEPRT.gif";
                }
                if (cFile.IndexOf(".EXE") > 0)
                {
                    cReturn = "FileEXE.png";
                }
                if (cFile.IndexOf(".DWF") > 0)
                {
                    cReturn = "FileDWF.png";
                }
                if (cFile.IndexOf(".DWG") > 0)
                {
                    cReturn = "FileDWG.png";
                }
                if (cFile.IndexOf(".FLW") > 0)
                {
                    cReturn = "FileFLW.png";
                }
                // The four video extensions share one icon. ".MPEG" needs its own test because it
                // does not contain ".MPG".
                if (cFile.IndexOf(".WMV") > 0)
                {
                    cReturn = "FileMEDIA.png";
                }
                if (cFile.IndexOf(".AVI") > 0)
                {
                    cReturn = "FileMEDIA.png";
                }
                if (cFile.IndexOf(".MPG") > 0)
                {
                    cReturn = "FileMEDIA.png";
                }
                if (cFile.IndexOf(".MPEG") > 0)
                {
                    cReturn = "FileMEDIA.png";
                }
            }
            // Only a bare image file name is returned, with no folder path.
            return cReturn;
        }
	}
}
