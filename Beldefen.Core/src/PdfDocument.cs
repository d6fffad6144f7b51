/*
 * Wraps the pdfium library to open a PDF held in memory, report page sizes, render pages to BGRA
 * bitmaps, list page characters with their boxes, and find signature form fields. The library is
 * initialised once per process, and every native call runs under one static lock shared by all
 * instances. The constructor copies the bytes into unmanaged memory, loads the document and sets
 * up a form-fill environment. Each public method loads the pages it needs through Page and closes
 * them in a finally block. Rectangles from pdfium pass through Shown before they are returned.
 * Dispose releases the native handles and memory, after which Page throws ObjectDisposedException.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Beldefen.Core;

public sealed class PdfDocument : IDisposable
{
    /// <summary>
    /// Static so one lock serialises pdfium calls across every instance, including the one-time
    /// library init.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Set after the process-wide init and never reset; Dispose closes only this document.
    /// </summary>
    private static bool initialized;
    /// <summary>
    /// Unmanaged copy of the PDF bytes that pdfium reads while the document is open, so it is freed
    /// only in Dispose or when loading fails.
    /// </summary>
    private readonly IntPtr data;
    /// <summary>
    /// Form-fill info block handed to pdfium; Dispose frees it only after the form environment has
    /// been exited.
    /// </summary>
    private readonly IntPtr formInfo;
    /// <summary>
    /// Zero after Dispose, which Page checks before loading any page.
    /// </summary>
    private IntPtr document;
    /// <summary>
    /// Zero if form setup returned no handle, or after Dispose; form drawing and the signature
    /// search are then skipped.
    /// </summary>
    private IntPtr form;

    public int PageCount { get; }

    public unsafe PdfDocument(byte[] bytes)
    {
        lock (Gate)
        {
            if (!initialized)
            {
                // Zeroed config block whose first 32-bit field (the config version) is set to 2;
                // it is freed right after init.
                var config = Marshal.AllocHGlobal(64);
                new Span<byte>((void*)config, 64).Clear();
                Marshal.WriteInt32(config, 2);
                FPDF_InitLibraryWithConfig(config);
                Marshal.FreeHGlobal(config);
                initialized = true;
            }
            data = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, data, bytes.Length);
            // No password is passed, so error code 4 is reported as Kind.Password and any other
            // failure as Unreadable.
            document = FPDF_LoadMemDocument(data, bytes.Length, null);
            if (document == 0)
            {
                var error = FPDF_GetLastError();
                Marshal.FreeHGlobal(data);
                throw new PdfException(error == 4 ? PdfException.Kind.Password : PdfException.Kind.Unreadable);
            }
            // Zeroing leaves every other field, callback pointers included, null; only the version
            // field is set, to 1.
            formInfo = Marshal.AllocHGlobal(FormFillInfoSize);
            new Span<byte>((void*)formInfo, FormFillInfoSize).Clear();
            Marshal.WriteInt32(formInfo, 1);
            form = FPDFDOC_InitFormFillEnvironment(document, formInfo);
            // Read once; an index outside 0..PageCount-1 makes FPDF_LoadPage fail, which Page
            // reports as Unreadable.
            PageCount = FPDF_GetPageCount(document);
        }
    }

    /// <summary>
    /// Returns the page's width and height in points as pdfium reports them.
    /// </summary>
    public (double Width, double Height) PageSize(int index)
    {
        lock (Gate)
        {
            var page = Page(index);
            try
            {
                return (FPDF_GetPageWidthF(page), FPDF_GetPageHeightF(page));
            }
            finally
            {
                FPDF_ClosePage(page);
            }
        }
    }

    /// <summary>
    /// Renders one page at scale pixels per point into a white BGRA buffer, drawing annotations and
    /// then form fields on top.
    /// </summary>
    public unsafe RenderedPage Render(int index, double scale)
    {
        lock (Gate)
        {
            var page = Page(index);
            try
            {
                // Rounds to the nearest pixel with at least 1; e.g. 595.28 × 2 + 0.5 = 1191.06
                // gives 1191.
                var width = Math.Max(1, (int)(FPDF_GetPageWidthF(page) * scale + 0.5));
                var height = Math.Max(1, (int)(FPDF_GetPageHeightF(page) * scale + 0.5));
                // Keeps width × height × 4 within Array.MaxLength without overflowing int; e.g.
                // with height 10000 any width above about 53687 throws.
                if (width > Array.MaxLength / 4 / height)
                    throw new PdfException(PdfException.Kind.Unreadable);
                var bytes = new byte[width * height * 4];
                fixed (byte* buffer = bytes)
                {
                    // The bitmap wraps the pinned managed array with a stride of four bytes per
                    // pixel, so pdfium writes straight into bytes; it is destroyed before the
                    // fixed block unpins the array.
                    var bitmap = FPDFBitmap_CreateEx(width, height, BGRA, (IntPtr)buffer, width * 4);
                    if (bitmap == 0)
                        throw new PdfException(PdfException.Kind.Unreadable);
                    try
                    {
                        // 0xFFFFFFFF is opaque white, so areas the page leaves unpainted come out
                        // white.
                        FPDFBitmap_FillRect(bitmap, 0, 0, width, height, uint.MaxValue);
                        if (form != 0)
                        {
                            // Form hooks bracket drawing: page load and open action (0) come
                            // before it, close action (1) and page close after it.
                            FORM_OnAfterLoadPage(page, form);
                            FORM_DoPageAAction(page, form, 0);
                        }
                        FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, 0, ANNOT | LCD_TEXT);
                        if (form != 0)
                        {
                            // Draws the form field appearances over the rendered page with the
                            // same size and flags.
                            FPDF_FFLDraw(form, bitmap, page, 0, 0, width, height, 0, ANNOT | LCD_TEXT);
                            FORM_DoPageAAction(page, form, 1);
                            FORM_OnBeforeClosePage(page, form);
                        }
                    }
                    finally
                    {
                        FPDFBitmap_Destroy(bitmap);
                    }
                }
                // bytes already holds the pixels, because pdfium wrote into the managed array
                // itself.
                return new RenderedPage(width, height, bytes);
            }
            finally
            {
                FPDF_ClosePage(page);
            }
        }
    }

    /// <summary>
    /// Lists the page's characters in pdfium's text order; returns an empty list if the text page
    /// cannot be loaded.
    /// </summary>
    public IReadOnlyList<PageCharacter> Text(int index)
    {
        lock (Gate)
        {
            var page = Page(index);
            var text = FPDFText_LoadPage(page);
            try
            {
                if (text == 0)
                    return [];
                var count = FPDFText_CountChars(text);
                // Clamped so that a negative count cannot reach the constructor; the loop then
                // does not run.
                var characters = new List<PageCharacter>(Math.Max(0, count));
                for (var i = 0; i < count; i++)
                {
                    var unicode = FPDFText_GetUnicode(text, i);
                    // A char holds one UTF-16 unit, so code points above U+FFFF become U+FFFD.
                    var character = (char)(unicode <= ushort.MaxValue ? unicode : '\uFFFD');
                    // Characters that pdfium generated itself, and those with no loose box, get a
                    // null box; the others are mapped through Shown.
                    characters.Add(new PageCharacter(character,
                        FPDFText_IsGenerated(text, i) == 1 || FPDFText_GetLooseCharBox(text, i, out var box) == 0
                            ? null
                            : Shown(page, box.Left, box.Bottom, box.Right, box.Top)));
                }
                return characters;
            }
            finally
            {
                // Checked because the early empty return also runs this finally.
                if (text != 0)
                    FPDFText_ClosePage(text);
                FPDF_ClosePage(page);
            }
        }
    }

    /// <summary>
    /// Scans every page for widget annotations whose form field is a signature and that have a
    /// rectangle; returns empty without a form environment.
    /// </summary>
    public IReadOnlyList<SignatureWidget> SignatureWidgets()
    {
        lock (Gate)
        {
            var widgets = new List<SignatureWidget>();
            if (form == 0)
                return widgets;
            // A page that fails to load throws and ends the whole scan.
            for (var pageIndex = 0; pageIndex < PageCount; pageIndex++)
            {
                var page = Page(pageIndex);
                try
                {
                    for (int count = FPDFPage_GetAnnotCount(page), i = 0; i < count; i++)
                    {
                        // Null annotations are skipped; every non-null one is closed in the
                        // finally, including those the filter rejects.
                        var annot = FPDFPage_GetAnnot(page, i);
                        if (annot == 0)
                            continue;
                        try
                        {
                            // 20 and 7 are pdfium's widget annotation subtype and signature field
                            // type.
                            if (FPDFAnnot_GetSubtype(annot) != WIDGET
                                || FPDFAnnot_GetFormFieldType(form, annot) != FIELD_SIGNATURE
                                || FPDFAnnot_GetRect(annot, out var box) == 0)
                                continue;
                            // The page index is zero-based; the rectangle is converted the same
                            // way as character boxes.
                            widgets.Add(new SignatureWidget(FieldName(annot), pageIndex, Shown(page, box.Left, box.Bottom, box.Right, box.Top)));
                        }
                        finally
                        {
                            FPDFPage_CloseAnnot(annot);
                        }
                    }
                }
                finally
                {
                    FPDF_ClosePage(page);
                }
            }
            return widgets;
        }
    }

    /// <summary>
    /// pdfium returns the UTF-16LE name's byte length including a 2-byte terminator; e.g. "Sig1"
    /// gives 10, so 10 bytes are fetched and the first 8 decoded.
    /// </summary>
    private string FieldName(IntPtr annot)
    {
        var bytes = FPDFAnnot_GetFormFieldName(form, annot, null, 0);
        // 2 or less means only the terminator, so the name is empty.
        if (bytes <= 2)
            return "";
        var buffer = new byte[(int)bytes];
        FPDFAnnot_GetFormFieldName(form, annot, buffer, bytes);
        return Encoding.Unicode.GetString(buffer, 0, (int)bytes - 2);
    }

    /// <summary>
    /// Maps a page-space rectangle to display coordinates on a device 64 times the page size, so
    /// integer device results keep 1/64-point precision, then divides by 64 again.
    /// </summary>
    private static PdfRect Shown(IntPtr page, double left, double bottom, double right, double top)
    {
        var pageWidth = FPDF_GetPageWidthF(page);
        var pageHeight = FPDF_GetPageHeightF(page);
        var deviceWidth = (int)Math.Round(pageWidth * 64);
        var deviceHeight = (int)Math.Round(pageHeight * 64);
        FPDF_PageToDevice(page, 0, 0, deviceWidth, deviceHeight, 0, left, bottom, out var x1, out var y1);
        // Both corners are mapped, and Min/Max restore the edge order whatever way the device axes
        // point.
        FPDF_PageToDevice(page, 0, 0, deviceWidth, deviceHeight, 0, right, top, out var x2, out var y2);
        var shownLeft = Math.Min(x1, x2) / 64.0;
        var shownRight = Math.Max(x1, x2) / 64.0;
        // Device y grows downward and is flipped back; e.g. with height 792, bottom 100 maps to
        // 44288, and 792 − 44288/64 = 100.
        var shownBottom = pageHeight - (Math.Max(y1, y2) / 64.0);
        var shownTop = pageHeight - (Math.Min(y1, y2) / 64.0);
        return new PdfRect(shownLeft, shownBottom, shownRight - shownLeft, shownTop - shownBottom);
    }

    /// <summary>
    /// Returns a page handle that the caller must close; throws ObjectDisposedException after
    /// Dispose and Unreadable if pdfium cannot load the page.
    /// </summary>
    private IntPtr Page(int index)
    {
        ObjectDisposedException.ThrowIf(document == 0, this);
        var page = FPDF_LoadPage(document, index);
        if (page == 0)
            throw new PdfException(PdfException.Kind.Unreadable);
        return page;
    }

    /// <summary>
    /// A second call sees document zero and returns. The form environment is exited before the
    /// document closes, and both memory blocks are freed after that.
    /// </summary>
    public void Dispose()
    {
        lock (Gate)
        {
            if (document == 0)
                return;
            if (form != 0)
                FPDFDOC_ExitFormFillEnvironment(form);
            FPDF_CloseDocument(document);
            Marshal.FreeHGlobal(formInfo);
            Marshal.FreeHGlobal(data);
            form = document = 0;
        }
    }

    /// <summary>
    /// Field order matches the native rectangle pdfium fills (left, top, right, bottom); reordering
    /// the fields would swap the values.
    /// </summary>
    private struct RectF
    {
        public float Left;
        public float Top;
        public float Right;
        public float Bottom;
    }

    /// <summary>
    /// The form-fill info block is allocated and zeroed at this size.
    /// </summary>
    private const int FormFillInfoSize = 1024;

    /// <summary>
    /// pdfium bitmap format with four bytes per pixel in B, G, R, A order.
    /// </summary>
    private const int BGRA = 4;
    /// <summary>
    /// Render flags: draw annotations and use LCD-optimised text.
    /// </summary>
    private const int ANNOT = 0x01;
    private const int LCD_TEXT = 0x02;
    private const int WIDGET = 20;
    private const int FIELD_SIGNATURE = 7;
    private const string Dll = "pdfium";

    [DllImport(Dll)]
    private static extern void FPDF_InitLibraryWithConfig(IntPtr config);

    [DllImport(Dll)]
    private static extern IntPtr FPDF_LoadMemDocument(IntPtr data, int size, string? password);

    [DllImport(Dll)]
    private static extern uint FPDF_GetLastError();

    [DllImport(Dll)]
    private static extern int FPDF_GetPageCount(IntPtr document);

    [DllImport(Dll)]
    private static extern IntPtr FPDF_LoadPage(IntPtr document, int index);

    [DllImport(Dll)]
    private static extern void FPDF_ClosePage(IntPtr page);

    [DllImport(Dll)]
    private static extern void FPDF_CloseDocument(IntPtr document);

    [DllImport(Dll)]
    private static extern float FPDF_GetPageWidthF(IntPtr page);

    [DllImport(Dll)]
    private static extern float FPDF_GetPageHeightF(IntPtr page);

    [DllImport(Dll)]
    private static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr buffer, int stride);

    [DllImport(Dll)]
    private static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);

    [DllImport(Dll)]
    private static extern void FPDFBitmap_Destroy(IntPtr bitmap);

    [DllImport(Dll)]
    private static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int x, int y, int w, int h, int rotate, int flags);

    [DllImport(Dll)]
    private static extern IntPtr FPDFDOC_InitFormFillEnvironment(IntPtr document, IntPtr formInfo);

    [DllImport(Dll)]
    private static extern void FPDFDOC_ExitFormFillEnvironment(IntPtr form);

    [DllImport(Dll)]
    private static extern void FORM_OnAfterLoadPage(IntPtr page, IntPtr form);

    [DllImport(Dll)]
    private static extern void FORM_OnBeforeClosePage(IntPtr page, IntPtr form);

    [DllImport(Dll)]
    private static extern void FORM_DoPageAAction(IntPtr page, IntPtr form, int action);

    [DllImport(Dll)]
    private static extern void FPDF_FFLDraw(IntPtr form, IntPtr bitmap, IntPtr page, int x, int y, int w, int h, int rotate, int flags);

    [DllImport(Dll)]
    private static extern int FPDF_PageToDevice(IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, double pageX, double pageY, out int deviceX, out int deviceY);

    [DllImport(Dll)]
    private static extern IntPtr FPDFText_LoadPage(IntPtr page);

    [DllImport(Dll)]
    private static extern void FPDFText_ClosePage(IntPtr text);

    [DllImport(Dll)]
    private static extern int FPDFText_CountChars(IntPtr text);

    [DllImport(Dll)]
    private static extern uint FPDFText_GetUnicode(IntPtr text, int index);

    [DllImport(Dll)]
    private static extern int FPDFText_IsGenerated(IntPtr text, int index);

    [DllImport(Dll)]
    private static extern int FPDFText_GetLooseCharBox(IntPtr text, int index, out RectF rect);

    [DllImport(Dll)]
    private static extern int FPDFPage_GetAnnotCount(IntPtr page);

    [DllImport(Dll)]
    private static extern IntPtr FPDFPage_GetAnnot(IntPtr page, int index);

    [DllImport(Dll)]
    private static extern void FPDFPage_CloseAnnot(IntPtr annot);

    [DllImport(Dll)]
    private static extern int FPDFAnnot_GetSubtype(IntPtr annot);

    [DllImport(Dll)]
    private static extern int FPDFAnnot_GetFormFieldType(IntPtr form, IntPtr annot);

    [DllImport(Dll)]
    private static extern int FPDFAnnot_GetRect(IntPtr annot, out RectF rect);

    /// <summary>
    /// Called twice, first with a null buffer and length 0 for the size, then to fill the buffer.
    /// </summary>
    [DllImport(Dll)]
    private static extern uint FPDFAnnot_GetFormFieldName(IntPtr form, IntPtr annot, byte[]? buffer, uint length);
}
