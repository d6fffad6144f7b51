using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Beldefen.Core;

/// <summary>Converts a Word document to a PDF, with Word on this PC or else through OneDrive.</summary>
public static class WordConversion
{
    /// <summary>Lets one conversion run at a time.</summary>
    private static readonly SemaphoreSlim one = new(1, 1);

    /// <summary>Whether a name is a name of a Word document, of the two kinds there are.</summary>
    /// <param name="name">The name.</param>
    public static bool IsWord(string name)
    {
        // Compared case-insensitively, so "Report.DOCX" counts and ".docm" does not.
        var extension = Path.GetExtension(name).ToLowerInvariant();
        return extension is ".docx" or ".doc";
    }

    /// <summary>Gives a PDF of a Word document, made by Word on this PC where it can be, and otherwise through OneDrive.</summary>
    /// <param name="word">The bytes of the document.</param>
    /// <param name="name">What the document is called.</param>
    /// <param name="oneDriveToken">Gets a token for the OneDrive account, or nothing when there is no account to use.</param>
    /// <param name="withWord">The means of making the PDF from a file with Word; when nothing, <see cref="WithWord"/> is used.</param>
    /// <returns>The bytes of the PDF, and of what it was made by.</returns>
    /// <exception cref="ConversionException">No PDF was got for it, for the reason said.</exception>
    public static (byte[] pdf, Source made) Convert(
        byte[] word, string name, Func<bool, string?>? oneDriveToken, Func<string, byte[]>? withWord = null)
    {
        withWord ??= path => WithWord(path);

        // One conversion at a time.
        one.Wait();
        // The semaphore is taken before try, so Release only ever follows a Wait that succeeded.
        try
        {
            string? wordReason = null;

            // First, Word on this PC, working on a copy in a folder of its own.
            var folder = Directory.CreateTempSubdirectory("beldefen-word-");
            try
            {
                // GetFileName drops any folders in the name, so "a\b.docx" is written as "b.docx"
                // inside the temporary folder.
                var path = Path.Combine(folder.FullName, Path.GetFileName(name));
                File.WriteAllBytes(path, word);
                return (withWord(path), Source.Word);
            }
            catch (ConversionException failure) when (failure.Why == Reason.WordFailed)
            {
                // There is a Word, and it could not convert this; the reason is kept for when OneDrive cannot help either.
                wordReason = failure.Detail;
            }
            catch (ConversionException)
            {
                // There is no Word here at all.
            }
            finally
            {
                // A file still held open can make this throw; the folder is then left behind
                // rather than failing the conversion.
                try { folder.Delete(true); }
                catch (IOException) { }
            }

            // Then OneDrive, where there is an account to use.
            if (oneDriveToken is not null)
            {
                try
                {
                    return (WithMicrosoft(word, name, oneDriveToken), Source.Microsoft);
                }
                catch (CoreException failure) when (failure.Failure != CoreFailure.NotSignedIn)
                {
                    // Any OneDrive failure other than a missing sign-in ends the conversion here,
                    // and an earlier Word reason is dropped.
                    throw new ConversionException(Reason.MicrosoftFailed, failure.Message);
                }
                catch (CoreException)
                {
                    // Nobody is signed in just now.
                }
            }

            // Reached only when OneDrive was not tried or nobody was signed in; Word's own reason
            // is then preferred over the general one.
            if (wordReason is not null)
                throw new ConversionException(Reason.WordFailed, wordReason);
            throw new ConversionException(Reason.NoWay, "No Word on this PC and no OneDrive account signed in");
        }
        finally
        {
            one.Release();
        }
    }

    /// <summary>Gives a PDF of a Word document made through OneDrive.</summary>
    /// <param name="word">The bytes of the document.</param>
    /// <param name="name">What it is called.</param>
    /// <param name="token">Gets a token for the account.</param>
    public static byte[] WithMicrosoft(byte[] word, string name, Func<bool, string?> token)
    {
        var callback = CloudLibrary.TokenCallback(token);
        int code = Native.beldefen_word_to_pdf(word, (nuint)word.Length,
            Native.C(new System.Text.Json.Nodes.JsonObject { ["name"] = name }.ToJsonString(null)),
            callback, IntPtr.Zero, out var pdf, out var pdfLength, out var error);
        // Keeps the callback delegate reachable until the native call has returned, so the garbage
        // collector cannot collect it while native code may still call it.
        GC.KeepAlive(callback);
        Native.Check(code, error);
        return Native.Take(pdf, pdfLength);
    }

    /// <summary>Gives a PDF of the Word document in a file, by having the Word installed on this PC export it.</summary>
    /// <param name="path">Where the document is; the PDF is written beside it.</param>
    /// <param name="timeout">How long Word is given; 90 seconds when not set.</param>
    public static byte[] WithWord(string path, TimeSpan? timeout = null)
    {
        var type = Type.GetTypeFromProgID("Word.Application");
        if (type is null)
            throw new ConversionException(Reason.NoWay, "Word is not installed");

        // For "report.docx" this is "report.converted.pdf" in the same folder.
        var output = Path.ChangeExtension(path, ".converted.pdf");
        // Taken before Word starts so the cleanup below can tell this conversion's Word apart from
        // others.
        var before = WordProcesses().Ids();
        var started = DateTime.Now;

        Exception? failure = null;

        // Word is driven from an STA thread of its own.
        var thread = new Thread(() =>
        {
            dynamic? word = null;
            try
            {
                word = Activator.CreateInstance(type)
                    ?? throw new ConversionException(Reason.NoWay, "Word did not start");
                word.Visible = false;
                word.DisplayAlerts = 0;

                var documents = word.Documents;
                if (documents is null)
                    throw new ConversionException(Reason.NoWay, "Word gives no documents here (no desktop session)");
                dynamic document;
                try
                {
                    // Opened read-only, kept out of the recent files list and not shown.
                    document = documents.Open(path, false, true, false, "\u0001parafa", "\u0001parafa", false,
                        Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, false);
                }
                catch (COMException refused)
                {
                    throw new ConversionException(Reason.WordFailed, refused.Message);
                }
                if (document is null)
                    throw new ConversionException(Reason.NoWay, "Word opens no documents here (no desktop session)");
                try
                {
                    try { document.ExportAsFixedFormat(output, 17); }
                    catch (COMException refused)
                    {
                        // Word would not make a PDF of it.
                        throw new ConversionException(Reason.WordFailed, refused.Message);
                    }
                }
                finally
                {
                    // Closes without saving, and runs even when export failed.
                    document.Close(0);
                    Marshal.FinalReleaseComObject(document);
                }
            }
            catch (Exception thrown) { failure = thrown; }
            finally
            {
                if (word is not null)
                {
                    // Failures here are ignored so they cannot replace one already recorded; the
                    // kill pass handles a Word left running.
                    try { word.Quit(0); }
                    catch (Exception) { }
                    try { Marshal.FinalReleaseComObject(word); }
                    catch (Exception) { }
                }
            }
        }) { IsBackground = true, Name = "Word conversion" };
        // Word's COM automation is driven from an STA thread, and the thread is a background one
        // so a hung Word cannot keep the program from exiting.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        // On timeout Join returns false and the thread is left running; the kill pass below is
        // what ends Word.
        var finished = thread.Join(timeout ?? TimeSpan.FromSeconds(90));

        // Word processes that were started for this conversion and are still running are stopped.
        foreach (var process in WordProcesses().Where(p => !before.Contains(p.Id) && StartedWithin(p, started, TimeSpan.FromSeconds(20))))
        {
            try
            {
                // After a normal finish each process gets five seconds to exit after Quit before
                // it is killed; after a timeout it is killed at once.
                if (!finished || !process.WaitForExit(5000))
                    process.Kill();
            }
            catch (Exception) { }
        }

        try
        {
            if (!finished)
                throw new ConversionException(Reason.WordFailed, "Word did not finish in time");
            if (failure is ConversionException wrong)
                throw wrong;
            // A COM or binding failure outside Open and Export means Word cannot be driven at all,
            // so it counts as NoWay and Convert goes on to OneDrive without keeping a Word reason.
            if (failure is COMException or InvalidCastException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                throw new ConversionException(Reason.NoWay, "Word could not be driven: " + failure.Message, failure);
            if (failure is not null)
                throw failure;

            var pdf = File.ReadAllBytes(output);
            // A file shorter than five bytes, or not starting with "%PDF-", counts as no PDF.
            if (pdf.Length < 5 || !pdf.AsSpan(0, 5).SequenceEqual("%PDF-"u8))
                throw new ConversionException(Reason.WordFailed, "Word wrote no PDF");
            return pdf;
        }
        catch (FileNotFoundException)
        {
            // ReadAllBytes throws this when Word wrote nothing to the output path.
            throw new ConversionException(Reason.WordFailed, "Word wrote no PDF");
        }
        finally
        {
            // The PDF Word wrote is not kept.
            try { File.Delete(output); }
            catch (IOException) { }
        }
    }

    /// <summary>Whether a process was started from a second before a moment until a while after it.</summary>
    private static bool StartedWithin(Process process, DateTime from, TimeSpan window)
    {
        // StartTime can throw for a process that has exited or cannot be read; such a process is
        // treated as outside the window and is not killed.
        try { return process.StartTime >= from.AddSeconds(-1) && process.StartTime <= from + window; }
        catch (Exception) { return false; }
    }

    /// <summary>The Word processes running on this PC.</summary>
    private static List<Process> WordProcesses()
        => Process.GetProcessesByName("WINWORD").ToList();

    private static HashSet<int> Ids(this List<Process> processes)
    {
        var ids = new HashSet<int>();
        foreach (var id in processes.Select(p => p.Id))
            ids.Add(id);
        return ids;
    }

    /// <summary>Why a conversion gave no PDF.</summary>
    public enum Reason
    {
        /// <summary>This PC has no Word that could be used, and no OneDrive account is signed in.</summary>
        NoWay,
        /// <summary>Word was tried, and it could not convert the document.</summary>
        WordFailed,
        /// <summary>OneDrive was tried, and it refused.</summary>
        MicrosoftFailed
    }

    /// <summary>What made the PDF.</summary>
    public enum Source
    {
        /// <summary>Word on this PC.</summary>
        Word,
        /// <summary>Microsoft, through OneDrive.</summary>
        Microsoft
    }

    /// <summary>No PDF was made of a Word document, for the reason said.</summary>
    /// <param name="why">What kind of reason it was.</param>
    /// <param name="detail">What Word or OneDrive said went wrong.</param>
    public sealed class ConversionException(Reason why, string detail, Exception? inner = null)
        : Exception(detail, inner)
    {
        public Reason Why { get; } = why;
        public string Detail { get; } = detail;
    }
}
