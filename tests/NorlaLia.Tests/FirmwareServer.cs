/*
 * Runs a loopback HTTP server on a background thread that returns the byte arrays registered in
 * Files by URL path, and builds the one-file zip archive and the small updater program that tests
 * register there. The single Instance picks a free port when it is constructed, so Url stays the
 * same for the whole run. The serve loop and Serve share Files under a lock on it. A path with
 * nothing registered gets status 500 and no body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;

namespace NorlaLia.Tests
{
    /// <summary>
    /// The firmware server on this machine for the whole run: TestEnvironment points every plug-in's
    /// downloader at it (UseTestServer with TestServerUrl). It serves Files by path and answers any
    /// other path with a server error.
    /// </summary>
    internal sealed class FirmwareServer
    {
        /// <summary>
        /// Created on first use of the class, and the constructor is already listening by the time
        /// Instance is assigned.
        /// </summary>
        public static readonly FirmwareServer Instance = new FirmwareServer();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly string Url;
        private readonly HttpListener _listener = new HttpListener();

        private FirmwareServer()
        {
            // Port 0 lets the operating system choose a free loopback port. The probe is stopped
            // at once so that HttpListener can bind that same port through Url.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        private void serve()
        {
            while (true)
            {
                HttpListenerContext context = _listener.GetContext();
                byte[] body;
                // Locked because Serve changes Files from test threads while this loop reads it on
                // its own thread.
                lock (Files) Files.TryGetValue(context.Request.Url.AbsolutePath, out body);
                context.Response.StatusCode = body == null ? 500 : 200;
                if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Serve(string path, byte[] body)
        {
            lock (Files)
            {
                // A null body unregisters the path, so later requests for it get 500 again.
                if (body == null) Files.Remove(path);
                else Files[path] = body;
            }
        }

        /// <summary>A firmware archive holding one file.</summary>
        public static byte[] Zip(string name, byte[] content)
        {
            using (var stream = new MemoryStream())
            {
                // The archive has to be disposed before ToArray, because it writes its closing
                // records to the stream at that point. Without this the bytes would not form a
                // complete zip.
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                using (var entry = zip.CreateEntry(name).Open())
                {
                    entry.Write(content, 0, content.Length);
                }
                return stream.ToArray();
            }
        }

        /// <summary>The updater of a firmware archive: a managed program that prints 50 (per cent) and ends with 0.</summary>
        public static readonly Lazy<byte[]> Updater = new Lazy<byte[]>(() =>
        {
            // Lazy, so the program is emitted and saved under TestEnvironment.Root only once, on
            // the first read of Value.
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Updater"), AssemblyBuilderAccess.Save, TestEnvironment.Root);
            var program = assembly.DefineDynamicModule("Updater", "Updater.exe").DefineType("Program");
            var main = program.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(int), Type.EmptyTypes);
            ILGenerator il = main.GetILGenerator();
            il.EmitWriteLine("50");
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ret);
            program.CreateType();
            // The entry point is set before Save so the saved file is an executable whose Main
            // writes 50 on its own line and returns 0.
            assembly.SetEntryPoint(main);
            assembly.Save("Updater.exe");
            return File.ReadAllBytes(Path.Combine(TestEnvironment.Root, "Updater.exe"));
        });
    }
}
