/*
 * Invokes GXGPRS's designer verbs the way a design-time host would: a Form-rooted design surface,
 * the component created through IDesignerHost, and one verb picked by its text. Dialogs opened by
 * a verb are handled by the callback given to Machine.Answer, which reads or edits the form and
 * clicks a button. The tests then check what that callback saw, the settings the component
 * reports, or the first request the local update server received. A surface whose root is not a
 * Form must refuse the component.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Quarinix.Common;
using Quarinix.GPRS;
using Xunit;

namespace Tests
{
    /// <summary>
    /// GXGPRS's designer verbs, as a design-time host invokes them on a GXGPRS dropped on a form.
    /// </summary>
    public class DesignerTests
    {
        [Fact]
        public void AboutShowsTheComponentsTitleAndVersion()
        {
            string title = null;
            // The title is read before OK is clicked, because the form closes on the click.
            using (Machine.Answer(delegate(Form form) { title = form.Text; Machine.Click(form, "OK"); }))
            {
                Invoke("About...");
            }
            Assert.Equal("About GXGPRS", title);
        }

        [Fact]
        public void PropertiesChangesTheComponentsSettingsOnOk()
        {
            IGXMedia2 media;
            // Only the port is changed to 4000; the protocol is left as it was, and the expected
            // settings string still reads Tcp.
            using (Machine.Answer(delegate(Form form) { GprsTests.SetPort(form, 4000); Machine.Click(form, "OK"); }))
            {
                media = (IGXMedia2)Invoke("Properties...");
            }
            Assert.Equal("Port=4000;Protocol=Tcp", media.GetSettings());
        }

        [Fact]
        public void CheckForUpdatesStartsGalvaZaWhichChecks()
        {
            using (UpdateServer server = new UpdateServer())
            {
                Machine.Prepare(server, "1.0.0");
                try
                {
                    Invoke("Check for updates...");
                    // The first request the server records must be the update list, which shows
                    // that the started checker reached the server.
                    Assert.Equal("/updates.xml", server.Requests.Take());
                }
                finally
                {
                    // The verb leaves the checker process running, so the /proc entries are
                    // scanned for a cmdline holding the executable followed by the /check
                    // argument; cmdline separates arguments with NUL.
                    foreach (string process in Directory.GetDirectories("/proc"))
                    {
                        // A process can exit or deny access between listing and reading, and
                        // non-process folders fail the int parse; these errors are skipped so the
                        // scan goes on to every entry.
                        try
                        {
                            if (File.ReadAllText(Path.Combine(process, "cmdline")).Contains("GalvaZa.exe\0/check"))
                            {
                                Process.GetProcessById(int.Parse(Path.GetFileName(process))).Kill();
                            }
                        }
                        catch (Exception e) when (e is IOException || e is FormatException || e is UnauthorizedAccessException || e is ArgumentException)
                        {
                        }
                    }
                }
            }
        }

        [Fact]
        public void ARootThatIsNotAFormIsRefused()
        {
            using (DesignSurface surface = new DesignSurface(typeof(UserControl)))
            {
                IDesignerHost host = (IDesignerHost)surface.GetService(typeof(IDesignerHost));
                Assert.Throws<InvalidCastException>(() => host.CreateComponent(typeof(GXGPRS)));
            }
        }

        /// <summary>
        /// Drops a GXGPRS on a design surface with a Form as root and invokes the designer's verb.
        /// </summary>
        private static IComponent Invoke(string verbText)
        {
            using (DesignSurface surface = new DesignSurface(typeof(Form)))
            {
                IDesignerHost host = (IDesignerHost)surface.GetService(typeof(IDesignerHost));
                // Mono's surface leaves its root form open: it is closed here.
                using ((Form)host.RootComponent)
                {
                    IComponent component = host.CreateComponent(typeof(GXGPRS));
                    DesignerVerbCollection verbs = host.GetDesigner(component).Verbs;
                    // Each invocation also checks that all three verbs are offered, in this order.
                    Assert.Equal(new[] { "About...", "Properties...", "Check for updates..." }, verbs.Cast<DesignerVerb>().Select(v => v.Text).ToArray());
                    verbs.Cast<DesignerVerb>().Single(v => v.Text == verbText).Invoke();
                    // The component is returned after the verb; the callers only read its
                    // settings.
                    return component;
                }
            }
        }
    }
}
