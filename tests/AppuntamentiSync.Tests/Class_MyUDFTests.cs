/*
 * Checks the helper conversions in Class_MyUDF: HTML-style escaping of text, file name clean-up,
 * the e-mail check and the icon chosen for a file name. It also checks SynchronizationClass's
 * Base64 round trip through UTF-8.
 */
using myUDF_Class;
using SynchronizationNS;
using Xunit;

namespace AppuntamentiSync.Tests
{
    public class Class_MyUDFTests
    {
        private readonly Class_MyUDF udf = new Class_MyUDF();

        [Fact]
        public void NormalizzaTesto_EncodesAndDecodesApostrophesAndLineBreaks()
        {
            // IN turns the apostrophe into &#39; and CRLF into <br/>. OUT undoes both and also
            // escapes <, > and double quotes as entities. MailingIN decodes escaped markup back
            // into tags but still encodes the apostrophe.
            Assert.Equal("l&#39;auto<br/>rossa", udf.NormalizzaTestoIN("l'auto\r\nrossa"));
            Assert.Equal("l'auto\r\n&lt;b&gt; &quot;x&quot;", udf.NormalizzaTestoOUT("l&#39;auto<br/><b> \"x\""));
            Assert.Equal("l&#39;a <b>\"x\"</b>", udf.NormalizzaTestoMailingIN("l'a &lt;b&gt;&quot;x&quot;&lt;/b&gt;"));
            Assert.Equal("", udf.NormalizzaTestoIN(""));
            Assert.Equal("", udf.NormalizzaTestoOUT(""));
            Assert.Equal("", udf.NormalizzaTestoMailingIN(""));
        }

        [Fact]
        public void NomalizzaNomeFile_FiltersCharactersOrRenamesKeepingExtension()
        {
            // Spaces and parentheses are dropped. With a new name, only the text after the last
            // dot is kept as extension, so "photo.v2.png" gives "A17.png". A name without a dot
            // gives the bare new name. A name of only accented letters becomes 14 digits plus
            // ".jpg".
            Assert.Equal("myfile1.png", udf.NomalizzaNomeFile("my file(1).png"));
            Assert.Equal("A17.png", udf.NomalizzaNomeFile("photo.v2.png", "A17"));
            Assert.Equal("A17", udf.NomalizzaNomeFile("LEGGIMI", "A17"));
            Assert.Matches(@"^\d{14}\.jpg$", udf.NomalizzaNomeFile("àèì"));
        }

        [Fact]
        public void CheckEmail_AcceptsAddressesAndRejectsOthers()
        {
            Assert.True(udf.CheckEmail("mario.rossi@example.it"));
            Assert.False(udf.CheckEmail("mario.rossi@"));
            Assert.False(udf.CheckEmail(""));
        }

        [Fact]
        public void TipoFile_PicksIconByExtensionWithLaterMatchesWinning()
        {
            // The extension match ignores case and ".docx" maps to the DOC icon. An empty name, or
            // one that is only an extension, falls back to FileXXX.png.
            Assert.Equal("FilePDF.png", udf.TipoFile("a.Pdf"));
            Assert.Equal("FileDOC.png", udf.TipoFile("lettera.docx"));
            Assert.Equal("FileXXX.png", udf.TipoFile(".jpg"));
            Assert.Equal("FileXXX.png", udf.TipoFile(""));
        }

        [Fact]
        public void CodificaDecodifica_RoundTripUtf8ThroughBase64()
        {
            SynchronizationClass sync = new SynchronizationClass();
            // "èco" is the UTF-8 bytes C3 A8 63 6F. Four bytes need two Base64 groups, the second
            // padded with "==", giving "w6hjbw==".
            Assert.Equal("w6hjbw==", sync.Codifica("èco"));
            Assert.Equal("èco", sync.Decodifica(sync.Codifica("èco")));
            // Text that is not valid Base64 is not caught by Decodifica: the FormatException
            // reaches the caller.
            Assert.Throws<System.FormatException>(() => sync.Decodifica("non base64!"));
        }
    }
}
