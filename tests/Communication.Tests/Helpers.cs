using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Communication.Devices;
using CommunicationModule;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Communication.Tests
{
    /// <summary>
    /// A serial line: a pty pair made by socat; the library opens Near, a stand-in serves Far.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        private readonly Process m_socat;
        private readonly string m_folder;

        public string Near { get; }
        public string Far { get; }

        public PtyPair()
        {
            m_folder = Path.Combine(Path.GetTempPath(), "pty-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(m_folder);
            Near = Path.Combine(m_folder, "near");
            Far = Path.Combine(m_folder, "far");
            m_socat = Process.Start(new ProcessStartInfo("socat",
                string.Format("pty,raw,echo=0,link={0},ignoreeof pty,raw,echo=0,link={1},ignoreeof", Near, Far))
            { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(Near) && File.Exists(Far)); i++) Thread.Sleep(50);
            Assert.True(File.Exists(Near) && File.Exists(Far), "socat did not make the pty pair");
        }

        public void Dispose()
        {
            try { m_socat.Kill(); m_socat.WaitForExit(); } catch (Exception) { }
            try { Directory.Delete(m_folder, true); } catch (Exception) { }
        }
    }

    public static class Modules
    {
        /// <summary>
        /// Waits up to five seconds for what a stand-in or a thread does on its own.
        /// </summary>
        public static void Until(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
        }

        /// <summary>
        /// Hands a device its module as a caller does: by port name and module type.
        /// </summary>
        public static T Join<T>(T device, string portname, ModuleType type) where T : Device
        {
            int index = CommunicationModule.CommunicationModule.ShareIfPossibleOrCreate(portname, type);
            device.Communication = new KeyValuePair<int, CommunicationModule.CommunicationModule>(index, new CommunicationModule.CommunicationModule());
            return device;
        }
    }
}
