/*
 * xUnit tests for gadget folder parsing, culture-based file lookup, module start-up and unload,
 * and resource-to-assembly resolution. Each test instance gets its own temporary folder and writes
 * gadget.xml or culture subfolders into it through Write. Dispose restores the thread cultures
 * changed by the lookup test and then deletes the folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Tests
{
    // Gadget folders, file and resource lookup, and the module's start-up; WPF itself does not load here.
    public class WpfExtTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the GUID gives each test its own empty
        /// folder.
        /// </summary>
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "wpfext-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Both cultures are captured before any test runs so Dispose can put back what
        /// MapFilePathTriesTheCulturesInOrderThenTheFolder changes.
        /// </summary>
        readonly CultureInfo m_ui = Thread.CurrentThread.CurrentUICulture;
        readonly CultureInfo m_culture = Thread.CurrentThread.CurrentCulture;

        public WpfExtTests()
        {
            Directory.CreateDirectory(m_dir);
        }

        public void Dispose()
        {
            Thread.CurrentThread.CurrentUICulture = m_ui;
            Thread.CurrentThread.CurrentCulture = m_culture;
            Directory.Delete(m_dir, true);
        }

        /// <summary>
        /// Creates any missing parent folders, so a relative path like "de-DE\a.dll" works; the
        /// file is empty unless text is given, and the full path is returned.
        /// </summary>
        string Write(string relative, string text = "")
        {
            string path = Path.Combine(m_dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void GadgetXmlNamingAWpfHostIsAWpfGadget()
        {
            Write("gadget.xml", "<gadget><name>Clock</name><namespace>N</namespace><version>1.0</version><author name=\"Ann\">text</author>"
                + "<copyright>C</copyright><description>D</description>"
                + "<hosts><host name=\"sidebar\"><base type=\"WPF\" src=\"Clock.dll\" wpfClass=\"Clock.Face\" /></host></hosts></gadget>");
            // The folder path is passed in, and BaseUri is expected to be the base src joined onto
            // that folder.
            WpfGadgetSourceInfo info = new WpfGadgetSourceInfo(m_dir);
            Assert.True(info.IsFolder);
            Assert.True(info.IsWpfGadget);
            Assert.Equal("Ann", info.Author);
            Assert.Equal("Clock.Face", info.WpfClass);
            Assert.Equal(Path.Combine(m_dir, "Clock.dll"), info.BaseUri);
            Assert.Equal(m_dir, info.BaseDirectory);
            Assert.Equal(new[] { "Clock", "N", "1.0", "C", "D" }, new[] { info.Name, info.Namespace, info.Version, info.Copyright, info.Description });
        }

        [Fact]
        public void OtherHostsMissingBasesAndFilesAreNoWpfGadgets()
        {
            // Writing gadget.xml again replaces the earlier file; an HTML base type is expected
            // not to count as WPF.
            Write("gadget.xml", "<gadget><name>Html</name><hosts><host><base type=\"HTML\" src=\"a.html\" /></host></hosts></gadget>");
            Assert.False(new WpfGadgetSourceInfo(m_dir).IsWpfGadget);

            // With no hosts at all, BaseUri and BaseDirectory are expected to be null while the
            // name is still read.
            Write("gadget.xml", "<gadget><name>Bare</name></gadget>");
            WpfGadgetSourceInfo bare = new WpfGadgetSourceInfo(m_dir);
            Assert.False(bare.IsWpfGadget);
            Assert.Null(bare.BaseUri);
            Assert.Null(bare.BaseDirectory);
            Assert.Equal("Bare", bare.Name);

            // A plain file instead of a folder gives IsFolder false and no name, but Source keeps
            // the given path.
            string file = Write("file.txt");
            WpfGadgetSourceInfo notFolder = new WpfGadgetSourceInfo(file);
            Assert.False(notFolder.IsFolder);
            Assert.Null(notFolder.Name);
            Assert.Equal(file, notFolder.Source);
        }

        [Fact]
        public void MapFilePathTriesTheCulturesInOrderThenTheFolder()
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
            // With no candidate files yet, the result is the folder itself, since the empty
            // segment adds nothing to the path.
            Assert.Equal(Path.Combine(m_dir, "", "a.dll"), Module1.WpfMapFilePath(m_dir, "a.dll", "es-ES"));
            // Expected priority: the explicit culture, then the UI culture, the current culture,
            // en-US, en, and finally the bare folder.
            string[] order = { "es-ES", "de-DE", "fr-FR", "en-US", "en", "" };
            // Files are added from lowest to highest priority, so each new file must beat every
            // one already present; after "" and "en" exist, "en" wins.
            for (int i = order.Length - 1; i >= 0; i--)
            {
                Write(Path.Combine(order[i], "a.dll"));
                Assert.Equal(Path.Combine(m_dir, order[i], "a.dll"), Module1.WpfMapFilePath(m_dir, "a.dll", "es-ES"));
            }
            // A null culture skips es-ES, so the UI culture de-DE comes before fr-FR.
            Assert.Equal(Path.Combine(m_dir, "de-DE", "a.dll"), Module1.WpfMapFilePath(m_dir, "a.dll", null));
        }

        [Fact]
        public void ModuleStartsOnceAndUnloadsOnce()
        {
            // The first call into Module1 is expected to run its start-up, after which the
            // counters below are checked.
            Module1.WpfMapFilePath(m_dir, "a.dll", null);
            Assert.Equal(CrtImplementationDetails.Progress.State.Completed, Module1.perAppDomainState);
            Assert.Equal(1, Module1.initializedDomainCount);
            Assert.True(Module1.initializedPerProcess);
            // Unloading twice must leave the domain count at 0, not -1.
            Module1.DomainUnload(null, EventArgs.Empty);
            Module1.DomainUnload(null, EventArgs.Empty);
            Assert.Equal(0, Module1.initializedDomainCount);
            Assert.False(Module1.initializedPerProcess);
        }

        [Fact]
        public void ResolveResourceSplitsAssemblySetAndExtension()
        {
            Assembly tests = typeof(WpfExtTests).Assembly;
            // The match ignores case ("TESTS"), and the ".strings.resources" suffix is removed
            // before the lookup.
            Assert.Same(tests, Module1.ResolveResource(null, new ResolveEventArgs("TESTS.strings.resources")));
            // An "unlocalizable." prefix and a culture part such as "en" are also expected to be
            // removed before the lookup.
            Assert.Same(tests, Module1.ResolveResource(null, new ResolveEventArgs("unlocalizable.Tests.g.en.resources")));
            Assembly xunit = typeof(FactAttribute).Assembly;
            // Any loaded assembly can be matched by name, not only the test assembly.
            Assert.Same(xunit, Module1.ResolveResource(null, new ResolveEventArgs(xunit.GetName().Name + ".Properties.resources")));
            // A name that matches no loaded assembly gives null.
            Assert.Null(Module1.ResolveResource(null, new ResolveEventArgs("Nowhere.g.resources")));
        }
    }
}
