/*
 * Tests the update path against a FakeServer where /release.json describes version 2.0.0 with a
 * download URL, SHA-256, size and notes, and every other path returns package bytes. The package
 * is this test assembly's own file, and its digest is computed here, so an intact download matches
 * and a single flipped bit does not. The tests cover check then download into a staging folder,
 * refusal of a release on another host or with altered bytes, and the dialog's download on its
 * primary button.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MouseMileage;
using Xunit;

namespace MouseWalk.Tests
{
    public class UpdateTests
    {
        // This test assembly is versioned 2.0.0.0, so it stands as the newer release.
        static readonly byte[] package = File.ReadAllBytes(typeof(UpdateTests).Assembly.Location);

        static FakeServer Server(string host = "updates.example", byte[] served = null)
        {
            // BitConverter gives text such as "AB-01"; removing hyphens and lowercasing turns it
            // into "ab01", the form put in the release's sha256.
            string sha = BitConverter.ToString(SHA256.Create().ComputeHash(package)).Replace("-", "").ToLowerInvariant();
            // Any path other than the release file receives the served bytes, which default to the
            // real package.
            return new FakeServer((path, body) => path == "/release.json"
                ? FakeServer.Reply(new { version = "2.0.0", url = "https://" + host + "/releases/2.0.0/MouseWalk.exe", sha256 = sha, size = package.Length, notes = "더 정확해졌어요." })
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(served ?? package) });
        }

        [Fact]
        public async Task AnUpdateIsFoundDownloadedAndVerified()
        {
            string staging = Temp.Folder();
            using (var updates = new UpdateClient(Server(), staging))
            {
                // Check sets Available, which Download then takes as its release.
                await updates.Check();
                Assert.Equal("2.0.0", updates.Available.version);
                string path = await updates.Download(updates.Available, null);
                Assert.Equal(package, File.ReadAllBytes(path));
                // The downloaded file lies inside the staging folder given to the client.
                Assert.StartsWith(staging, path);
            }
        }

        [Fact]
        public async Task AnUpdateFromAnotherHostOrWithOtherBytesIsRefused()
        {
            // Only the host differs from the default updates.example, and Check itself throws,
            // before any download.
            using (var updates = new UpdateClient(Server("elsewhere.example"), Temp.Folder()))
                await Assert.ThrowsAsync<InvalidDataException>(() => updates.Check());
            var tampered = (byte[])package.Clone();
            // Flipping the lowest bit of the middle byte keeps the size unchanged, so only the
            // digest differs; Check still succeeds and Download throws.
            tampered[tampered.Length / 2] ^= 1;
            using (var updates = new UpdateClient(Server(served: tampered), Temp.Folder()))
            {
                await updates.Check();
                await Assert.ThrowsAsync<InvalidDataException>(() => updates.Download(updates.Available, null));
            }
        }

        [Fact]
        public void TheUpdateDialogDownloadsAndReturnsThePackage()
        {
            // With this context installed, continuations awaited inside the dialog are posted to
            // this thread's message queue, where the DoEvents loop below runs them.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            using (var updates = new UpdateClient(Server(), Temp.Folder()))
            {
                // Check finishes before the dialog is built; the test later expects the dialog's
                // Release to be this same Available object.
                updates.Check().Wait();
                using (var dialog = new UpdateForm(updates))
                {
                    dialog.Show();
                    // Single also asserts that exactly one primary button exists.
                    var install = dialog.Controls.OfType<ThemeButton>().Single(b => b.Primary);
                    install.PerformClick();
                    // Pumps messages for up to 500 rounds of 10 ms, about five seconds, until the
                    // dialog hides itself; if it stays open, the DialogResult assertion fails.
                    for (int i = 0; i < 500 && dialog.Visible; i++) { Application.DoEvents(); Thread.Sleep(10); }
                    Assert.Equal(DialogResult.OK, dialog.DialogResult);
                    Assert.Equal(package, File.ReadAllBytes(dialog.Package));
                    Assert.Same(updates.Available, dialog.Release);
                }
            }
        }
    }
}
