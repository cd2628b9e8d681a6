/*
 * Copies a test picture into the folder the server uses as its disk, then runs OCR twice: on a
 * missing path, which must raise an alert, and on the copied picture, whose lines must fill the
 * memo.
 */
namespace GeminiWA.Tests
{
    public class OcrTests : AppTest
    {
        [Fact]
        public void OcrPutsEachLineOfThePictureInTheMemoAndAlertsOnAMissingPicture()
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "ocr.png"), Path.Combine(StandIn.DiskFolder, "ocr.png"), true);
            SignIn("vip@example.com", "Vip123!");
            var app = Open("/ocr");

            Fire(app, () => app.Find("input[type=text]").Input(StandIn.BaseAddress + "api/data/getimagebytesfromyandexdisk?path=missing.png"));
            Click(app, "Analyze it");
            app.WaitForAssertion(() => Assert.StartsWith("Error analyzing image: ", (string)JSInterop.VerifyInvoke("alert").Arguments[0]!));

            Fire(app, () => app.Find("input[type=text]").Input(StandIn.BaseAddress + "api/data/getimagebytesfromyandexdisk?path=ocr.png"));
            Click(app, "Analyze it");

            // Line endings are turned into \n so the check holds on any platform, and the wait is
            // raised to 30 seconds for the analysis.
            app.WaitForAssertion(() => Assert.Equal(
                "Image analysis results:\nHELLO FROM GEMINI\nSECOND LINE 42\n",
                app.Find("textarea").GetAttribute("value")!.Replace("\r\n", "\n")), TimeSpan.FromSeconds(30));
        }
    }
}
