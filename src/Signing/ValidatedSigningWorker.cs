/*
 * Runs card scanning, PIN validation and PDF signing in a child copy of the application started
 * with --secure-sign-worker, talking to it over redirected standard input and output. Requests and
 * the scan reply are JSON lines wrapped by ProtectedStore under one purpose string, while status
 * words come back plain. The child sits in a job object that kills it when the handle closes, and
 * a timeout disposes the worker. Inside the child, Run enforces the order: a lone scan, or one
 * validate followed by sign requests for the validated card and PIN.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DesktopPdfSigner.DTO.PDFSignDTO;
using DesktopPdfSigner.Infrastructure;
using DesktopPdfSigner.SignatureManager;

namespace DesktopPdfSigner.Signing
{
    public sealed class ValidatedSigningWorker : IDisposable
    {
        private const string Purpose = "ValidatedSigningPipe.v1";
        private readonly Process process;
        private readonly ChildProcessJob ownership;
        /// <summary>
        /// 0 until Dispose runs, then 1. It is an int so that Interlocked.Exchange can flip it
        /// exactly once.
        /// </summary>
        private int disposed;

        /// <summary>
        /// Starts the child at once. If starting it or attaching it to the job fails, everything
        /// created so far is disposed and code 'error' is thrown in place of the underlying error.
        /// </summary>
        public ValidatedSigningWorker()
        {
            ownership = new ChildProcessJob();
            process = new Process
            {
                StartInfo = new ProcessStartInfo(
                    System.Windows.Forms.Application.ExecutablePath,
                    "--secure-sign-worker")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                }
            };
            try
            {
                process.Start();
                ownership.Attach(process);
            }
            catch { Dispose(); throw new CardOperationException("error"); }
        }

        public Task ValidateAsync(PdfRequestDTO request, int seconds, CancellationToken token)
        {
            return ExchangeAsync("validate", request, "ready", seconds, token);
        }
        public Task SignAsync(PdfRequestDTO request, int seconds, CancellationToken token)
        {
            return ExchangeAsync("sign", request, "signed", seconds, token);
        }

        /// <summary>
        /// A scan reply is 'cards:' followed by the wrapped JSON list, and Substring(6) drops that
        /// prefix. Any other reply, or null, becomes code 'error'. The child answers one scan and
        /// then exits, so further exchanges on this worker fail.
        /// </summary>
        public async Task<List<CardInfo>> ScanAsync(int seconds, CancellationToken token)
        {
            string response = await ExchangeAsync("scan", new PdfRequestDTO(), null, seconds, token)
                .ConfigureAwait(false);
            if (response == null || !response.StartsWith("cards:")) throw new CardOperationException("error");
            return JsonConvert.DeserializeObject<List<CardInfo>>(
                ProtectedStore.Unprotect(response.Substring(6), Purpose));
        }

        /// <summary>
        /// Sends one frame and waits for one reply line, racing the I/O against a delay of the
        /// given seconds. With expected null, any reply is accepted. Otherwise a different reply,
        /// such as 'pin' after a wrong PIN, becomes the code of the thrown exception, and a null
        /// reply becomes 'error'.
        /// </summary>
        private async Task<string> ExchangeAsync(
            string command,
            PdfRequestDTO request,
            string expected,
            int seconds,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // The delay uses a token linked to the caller's, so caller cancellation also ends the
            // race and takes the same kill path as a timeout.
            using (var timer = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                Task<string> io = Task.Run(() => SendAsync(new Frame { Command = command, Request = request }));
                Task completed = await Task.WhenAny(io, Task.Delay(TimeSpan.FromSeconds(seconds), timer.Token))
                    .ConfigureAwait(false);
                if (completed != io)
                {
                    // Killing the child ends the pending read, so awaiting io afterwards finishes,
                    // and its error is discarded. A canceled caller token then surfaces as
                    // cancellation; otherwise the result is a 'timeout' failure.
                    Dispose();
                    try { await io.ConfigureAwait(false); } catch { }
                    token.ThrowIfCancellationRequested();
                    throw new CardOperationException("timeout");
                }
                timer.Cancel();
                string response;
                try { response = await io.ConfigureAwait(false); }
                catch { token.ThrowIfCancellationRequested(); throw; }
                token.ThrowIfCancellationRequested();
                if (expected != null && response != expected) throw new CardOperationException(response ?? "error");
                return response;
            }
        }

        /// <summary>
        /// Writes the wrapped frame as one line and flushes so the child sees it immediately, then
        /// reads one reply line. ReadLineAsync returns null if the child has closed its output. Any
        /// stream error becomes code 'error'.
        /// </summary>
        private async Task<string> SendAsync(Frame frame)
        {
            try
            {
                await process.StandardInput.WriteLineAsync(
                    ProtectedStore.Protect(JsonConvert.SerializeObject(frame), Purpose));
                await process.StandardInput.FlushAsync();
                return await process.StandardOutput.ReadLineAsync();
            }
            catch { throw new CardOperationException("error"); }
        }

        /// <summary>
        /// Runs at most once, even when a timeout and the caller both dispose. Closing the job
        /// handle kills the child through the kill-on-close flag; the explicit Kill also covers a
        /// child that never joined the job, and its errors are ignored.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            ownership?.Dispose();
            if (process != null)
            {
                try { if (!process.HasExited) process.Kill(); } catch { }
                process.Dispose();
            }
        }

        /// <summary>
        /// Child-side loop. The optional delegates replace the default discovery, PIN check and
        /// signing. It returns 0 when input ends or after answering a scan, and returns 1 after any
        /// failure, once the classified code has been written for the parent.
        /// </summary>
        public static int Run(
            Action<PdfRequestDTO> validate = null,
            Action<PdfRequestDTO> sign = null,
            Func<List<CardInfo>> discover = null)
        {
            // Console output is sent to a null writer so that console text from signing code
            // cannot mix into the protocol; replies go only through the saved writer.
            TextWriter protocol = Console.Out;
            Console.SetOut(TextWriter.Null);
            try
            {
                var signatureManager = new SignatureManager.SignatureManager();
                PdfRequestDTO session = null;
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    Frame frame = JsonConvert.DeserializeObject<Frame>(
                        ProtectedStore.Unprotect(line, Purpose));
                    // A line that cannot be unwrapped or parsed, or that has no request, ends the
                    // loop through the catch.
                    if (frame == null || frame.Request == null) throw new InvalidOperationException();
                    PdfRequestDTO request = frame.Request;
                    // Scan is allowed only before validate, and the child exits after one reply.
                    if (frame.Command == "scan" && session == null)
                    {
                        List<CardInfo> cards = discover != null ? discover() : CardDiscovery.Discover();
                        protocol.WriteLine("cards:" + ProtectedStore.Protect(
                            JsonConvert.SerializeObject(cards), Purpose));
                        protocol.Flush();
                        return 0;
                    }
                    // Validate is allowed once and only without PDF content. On success, the
                    // request is kept as the session.
                    if (frame.Command == "validate" && session == null && request.pdfContent == null)
                    {
                        if (validate != null) validate(request);
                        else signatureManager.ValidatePin(request);
                        session = request;
                        protocol.WriteLine("ready");
                        protocol.Flush();
                        continue;
                    }
                    // Sign is accepted only for the same slot, certificate thumbprint and PIN as
                    // the validated session, and the loop then stays open for further signs.
                    if (frame.Command == "sign" && session != null &&
                        request.slot == session.slot &&
                        request.CertificateThumbprint == session.CertificateThumbprint &&
                        request.DonglePassword == session.DonglePassword)
                    {
                        if (sign != null) sign(request);
                        else signatureManager.SignPdf(request);
                        protocol.WriteLine("signed");
                        protocol.Flush();
                        continue;
                    }
                    // Anything else, such as a second validate or a sign for another card, ends
                    // the worker with a classified code.
                    throw new InvalidOperationException();
                }
                return 0;
            }
            catch (Exception ex) { protocol.WriteLine(CardOperationException.Classify(ex)); protocol.Flush(); return 1; }
            finally { Pkcs11SignatureProvider.ClearSessionCache(); }
        }

        /// <summary>
        /// Scan sends an empty request, so the null check in Run still passes.
        /// </summary>
        public sealed class Frame
        {
            public string Command { get; set; }
            public PdfRequestDTO Request { get; set; }
        }
    }

    /// <summary>
    /// Uses the Windows certificate store in Windows mode and PKCS#11 tokens in both PKCS#11 and
    /// auto modes; any other mode throws.
    /// </summary>
    public static class CardDiscovery
    {
        public static List<CardInfo> Discover()
        {
            var cards = new List<CardInfo>();
            if (SigningSettings.UseWindowsStore)
            {
                foreach (var certificate in WindowsCertificateSignatureProvider.ListUsableCertificates(null))
                {
                    // The index is the list count before adding, so cards are numbered 0, 1, 2 in
                    // discovery order. Each certificate is disposed right after it is described.
                    using (certificate) cards.Add(Describe(certificate, "Windows sertifika deposu", cards.Count));
                }
            }
            else if (SigningSettings.UsePkcs11 || SigningSettings.UseAuto)
            {
                foreach (var location in Pkcs11SignatureProvider.GetPublicCertificateLocations(
                    Setting("Pkcs11LibraryPath"), Setting("Pkcs11TokenLabel"), Setting("Pkcs11Slot")))
                {
                    using (location.Certificate)
                        cards.Add(Describe(location.Certificate, "PKCS#11 Slot " + location.SlotSelector, cards.Count));
                }
            }
            else throw new InvalidOperationException("Geçersiz kart modu.");
            return cards;
        }

        private static string Setting(string key)
        {
            return RuntimeSiteConfig.GetSetting(key, ConfigurationManager.AppSettings[key]);
        }

        /// <summary>
        /// SerialNumber holds the thumbprint. OwnerName is the simple name, or the full subject
        /// when that name is blank. TC is the 11 digits after SERIALNUMBER, TCKN or TC, so
        /// 'TCKN=12345678901' gives 12345678901; it is null when no match is found.
        /// </summary>
        private static CardInfo Describe(X509Certificate2 certificate, string terminal, int index)
        {
            string subject = certificate.GetNameInfo(X509NameType.SimpleName, false);
            var match = Regex.Match(
                certificate.Subject,
                @"(?:SERIALNUMBER|TCKN|TC)\s*=\s*(\d{11})",
                RegexOptions.IgnoreCase);
            return new CardInfo
            {
                Index = index,
                Terminal = terminal,
                SerialNumber = certificate.Thumbprint,
                OwnerName = string.IsNullOrWhiteSpace(subject) ? certificate.Subject : subject,
                CertificateSubject = certificate.Subject,
                TC = match.Success ? match.Groups[1].Value : null
            };
        }
    }

    /// <summary>
    /// Owns a Win32 job object set to kill its processes when the handle closes, which ties the
    /// child's lifetime to this object and to the parent process.
    /// </summary>
    internal sealed class ChildProcessJob : IDisposable
    {
        private IntPtr handle;
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll")]
        private static extern bool SetInformationJobObject(IntPtr job, int infoClass, IntPtr info, uint length);
        [DllImport("kernel32.dll")]
        private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        public ChildProcessJob()
        {
            handle = CreateJobObject(IntPtr.Zero, null);
            if (handle == IntPtr.Zero) throw new InvalidOperationException("Kart işlemi başlatılamadı.");
            var info = new ExtendedLimit();
            info.Basic.LimitFlags = 0x2000; // KILL_ON_JOB_CLOSE
            int length = Marshal.SizeOf(info);
            IntPtr data = Marshal.AllocHGlobal(length);
            try
            {
                Marshal.StructureToPtr(info, data, false);
                // Class 9 is the extended limit information class, matching the ExtendedLimit
                // layout passed here. On failure the handle is closed before throwing, and the
                // unmanaged buffer is freed in every case.
                if (!SetInformationJobObject(handle, 9, data, (uint)length))
                {
                    Dispose();
                    throw new InvalidOperationException("Kart işlemi yaşam süresi yönetilemedi.");
                }
            }
            finally { Marshal.FreeHGlobal(data); }
        }
        public void Attach(Process process)
        {
            // Needs a started process, because it uses the process handle.
            if (!AssignProcessToJobObject(handle, process.Handle))
                throw new InvalidOperationException("Kart işlemi izlenemedi.");
        }
        public void Dispose()
        {
            if (handle != IntPtr.Zero) { CloseHandle(handle); handle = IntPtr.Zero; }
        }

        /// <summary>
        /// Field order and types mirror JOBOBJECT_BASIC_LIMIT_INFORMATION. The UIntPtr fields are
        /// pointer-sized so the layout fits both 32-bit and 64-bit processes, and any change alters
        /// the length passed to SetInformationJobObject.
        /// </summary>
        private struct BasicLimit
        {
            public long ProcessTime;
            public long JobTime;
            public uint LimitFlags;
            public UIntPtr MinWorkingSet;
            public UIntPtr MaxWorkingSet;
            public uint ActiveProcesses;
            public UIntPtr Affinity;
            public uint Priority;
            public uint Scheduling;
        }
        private struct IoCounters
        {
            public ulong ReadOps;
            public ulong WriteOps;
            public ulong OtherOps;
            public ulong ReadBytes;
            public ulong WriteBytes;
            public ulong OtherBytes;
        }
        /// <summary>
        /// Mirrors JOBOBJECT_EXTENDED_LIMIT_INFORMATION; only Basic.LimitFlags is set, and
        /// everything else stays zero.
        /// </summary>
        private struct ExtendedLimit
        {
            public BasicLimit Basic;
            public IoCounters Io;
            public UIntPtr ProcessMemory;
            public UIntPtr JobMemory;
            public UIntPtr PeakProcess;
            public UIntPtr PeakJob;
        }
    }
}
