/*
 * Holds the application's built-in help as an ordered, in-memory table of topics and answers
 * lookups against it, either by exact identifier or by a ranked free-text search. A search splits
 * the query on spaces and scores every topic with Score. Topics that miss any word are dropped and
 * the rest are ordered by score. Score uses Flatten to turn each topic's body blocks into one
 * string, so block text can be matched like the title, keywords and summary. Nothing is cached or
 * changed: the public entry points read only the static Topics table, which is built once and is
 * the only state the methods share.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalraTor.Help;

/// <summary>
/// Stateless static class. The catalogue is fixed in source, and this type offers no way to add,
/// remove or reorder topics at run time, so changing the help means editing the Topics initializer
/// below.
/// </summary>
public static class HelpBook
{
    /// <summary>
    /// Finds a topic by its exact Id using ordinal, case-sensitive string equality, so "Start" does
    /// not find "start". The first match in table order wins, which matters only if two topics
    /// share an Id. When nothing matches, FirstOrDefault yields the type's default rather than
    /// throwing, so callers must check the result. A null id matches nothing, because == on strings
    /// handles null without throwing. The lookup is a linear scan over the 25 topics.
    /// </summary>
    public static HelpTopic ById(string id) => Topics.FirstOrDefault(t => t.Id == id);

    /// <summary>
    /// Returns the topics that contain every word of the query somewhere in their title, keywords,
    /// summary or body text, best match first. The result is a deferred LINQ query: no scoring
    /// happens until the caller enumerates it. Each new enumeration rescans and rescores the whole
    /// table, so a caller that walks the result more than once should materialise it first.
    /// Matching is by substring with case ignored, so a query word can match inside a longer word.
    /// </summary>
    public static IEnumerable<HelpTopic> Search(string query)
    {
        // Only the space character separates words. TrimEntries strips other whitespace from the
        // ends of each piece, and RemoveEmptyEntries discards pieces that end up empty, so "  zoom
        // fit " gives "zoom" and "fit". A tab between two words is not trimmed away, so those two
        // words stay joined as one piece. The query must not be null, since Split is called on it
        // directly. Repeated words are kept, so "form form" tests the same word twice.
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // An empty or all-space query returns the Topics table itself, unfiltered and in declared
        // order, rather than an empty result. It returns the same instance as Topics, not a
        // filtered or scored query.
        if (words.Length == 0)
            return Topics;

        // Pairs each topic with its score, keeps only positive scores and sorts highest first.
        // Score returns zero as soon as any word misses, so the filter gives AND across words: a
        // topic must match all of them. OrderByDescending is a stable sort, so topics with equal
        // scores keep their order in Topics. For example, two topics that each score 13 come out
        // in the order they are declared. The final Select drops the tuple, so callers see only
        // HelpTopic values.
        return Topics.Select(t => (Topic: t, Rank: Score(t, words)))
                     .Where(x => x.Rank > 0)
                     .OrderByDescending(x => x.Rank)
                     .Select(x => x.Topic);
    }

    /// <summary>
    /// Scores one topic against the query words. For each word it adds weighted points for every
    /// field that contains it: 8 for the title, 4 for keywords, 2 for the summary and 1 for the
    /// body. With these weights a single word's title hit (8) outweighs keyword, summary and body
    /// hits together (4+2+1 = 7). A keyword hit (4) likewise outweighs summary and body together
    /// (3). Worked example, query "form" on the "fill" topic: title "Filling in a form" gives 8,
    /// keywords 4, summary 2 and body 1, for a total of 15.
    /// </summary>
    private static int Score(HelpTopic topic, string[] words)
    {
        // Builds one searchable string by flattening every body block to text and joining the
        // results with single spaces. Query words never contain a space, so a match can never be
        // pieced together from the end of one block and the start of the next. The body is rebuilt
        // on every call, once per topic per search, and is not cached. A block that Flatten does
        // not recognise adds an empty string, which leaves only an extra space.
        var body = string.Join(' ', topic.Body.Select(Flatten));
        // Running sum over all words. Each matched word adds between 1 and 15 points (8+4+2+1), so
        // a topic that matches every word of an n-word query scores between n and 15n.
        var total = 0;
        // Words are tested in query order, and each one must earn at least one point. The loop
        // stops at the first word that earns none, so words after a miss are never tested. The
        // order of words therefore changes only how much work is done, not the result.
        foreach (var word in words)
        {
            // Points for the current word only. It is reset on each pass, so the zero test below
            // judges this word alone and not the running total.
            var points = 0;
            // Case-insensitive ordinal substring test with no word-boundary check. "print" matches
            // the title "Printing", and "sign" matches both "Signing a document" and "Filling in
            // and signing by hand", so a short word can match many titles. Case is folded by
            // ordinal rules rather than by culture, so the outcome does not depend on the user's
            // language settings.
            if (topic.Title.Contains(word, StringComparison.OrdinalIgnoreCase))
                points += 8;
            // Keywords is tested as one string, so the space-separated list behaves as a single
            // block of text and a word may match part of a keyword. For example, "tab" scores the
            // "export" topic through its keyword "table" as well as the "start" topic through
            // "tab". A word that appears in several keywords still earns these 4 points only once.
            if (topic.Keywords.Contains(word, StringComparison.OrdinalIgnoreCase))
                points += 4;
            // Summary hits rank between keyword and body hits. Each field is tested independently,
            // so one word can collect points from all four fields at once; that is the only way a
            // single word reaches 15.
            if (topic.Summary.Contains(word, StringComparison.OrdinalIgnoreCase))
                points += 2;
            // The body adds just one point, so a word found only in the body ranks below any
            // title, keyword or summary match. Shortcut rows count too. For "ctrl+z", the "keys"
            // topic earns 1 from its row "Ctrl+Z | Undo". The "undo" topic earns 4 from its
            // keywords plus 1 from its body, so undo ranks 5 against 1 for the shortcut list.
            if (body.Contains(word, StringComparison.OrdinalIgnoreCase))
                points++;
            // A word found nowhere in the topic disqualifies it: returning 0 here lets the Rank >
            // 0 filter in Search drop the topic even if earlier words scored well. Example, query
            // "print password": the "print" topic earns 8 (title "Printing"), 4 (keywords) and 1
            // (its body mentions the printer button) for "print", 13 so far. It earns nothing for
            // "password", so it scores 0 and is left out. Without this early return, partial
            // matches would survive and the search would behave as OR.
            if (points == 0)
                return 0;
            // Reached only for words that scored, so total grows by at least 1 per word. Duplicate
            // query words add the same points again, so "form form" on the "fill" topic gives 30
            // rather than 15.
            total += points;
        }
        // Positive whenever at least one word was given and all of them matched. Search never
        // calls Score with an empty array. If it did, the loop would not run and 0 would come
        // back, which the filter treats as no match.
        return total;
    }

    /// <summary>
    /// Reduces one body block to the plain text worth searching, choosing by the block's run-time
    /// type. Paragraphs, headings and notes give their Text, and steps and bullets give their items
    /// joined by spaces. Key tables give their rows joined the same way, so a row such as "Ctrl+O |
    /// Open" contributes its shortcut, the bar and its description. Any other block type yields an
    /// empty string, so a new kind of block stays unsearchable unless a case for it is added here.
    /// </summary>
    private static string Flatten(HelpBlock block) => block switch
    {
        Para p => p.Text,
        Heading h => h.Text,
        Note n => n.Text,
        Steps s => string.Join(' ', s.Items),
        Bullets b => string.Join(' ', b.Items),
        KeyTable k => string.Join(' ', k.Rows),
        _ => "",
    };

    /// <summary>
    /// The whole help catalogue, built once by the static initializer and shared by every call. Its
    /// order matters in two ways: it is the list a blank search returns, and it is the tie-break
    /// order for equal scores. ById returns only the first topic with a given Id, so ids should
    /// stay distinct. Text such as &lt;&lt;page&gt;&gt;, ▸ and the "keys | description" rows is
    /// plain content here. It is searched exactly as written and is not interpreted by this class.
    /// </summary>
    public static IReadOnlyList<HelpTopic> Topics { get; } = new HelpTopic[]
    {
        new HelpTopic("start", "Opening a PDF", "Opening files, tabs, and making this your default PDF app.", "open file tab tabs double-click window drag drop default recent password",
            new HelpBlock[]
            {
                new Para("Open a document with the folder button at the left of the toolbar, with Ctrl+O, or by dragging a file anywhere into the window. The arrow next to the folder button lists what you had open recently."),
                new Para("Each document gets its own tab. Ctrl+Tab moves between tabs and Ctrl+W closes one. Closing a tab with unsaved changes asks first."),
                new Para("Double-clicking a PDF, or opening one from an email, while DalraTor is already open adds it as a tab in the window you have, and brings that window to the front. A document that is already open just gets its tab shown again."),
                new Heading("Making this your PDF reader"),
                new Steps(new[]
                {
                    "Open the ⋯ menu at the right of the toolbar.",
                    "Choose \"Make this the default PDF app…\".",
                    "Windows asks you to confirm in its own Settings window — pick DalraTor there.",
                }),
                new Heading("Documents with a password"),
                new Para("If a document is protected, you are asked for the password as it opens. A document that only restricts printing or copying opens normally; the restrictions are honoured until you supply the owner password."),
            }),

        new HelpTopic("read", "Reading and moving around", "Zoom, page layout, thumbnails and bookmarks.", "zoom fit width page layout scroll thumbnail bookmark rotate view continuous two-up select copy highlight text clipboard",
            new HelpBlock[]
            {
                new Para("The page box in the toolbar shows where you are — type a number and press Enter to jump. Page Up and Page Down move a page at a time; Home and End go to the start and the end."),
                new Heading("Zoom"),
                new Bullets(new[]
                {
                    "Pick a size from the zoom box, or type your own, like 175%.",
                    "Ctrl and the mouse wheel zooms around the pointer.",
                    "Ctrl+0 fits the whole page, Ctrl+2 fits the width, Ctrl+1 goes back to 100%.",
                }),
                new Heading("Layout"),
                new Para("The layout button offers one long scroll, one page at a time, or two pages side by side. Rotating the view with the rotate buttons only changes how it looks on screen; to turn a page in the file itself use Organize ▸ Rotate page."),
                new Heading("The side panel"),
                new Para("The buttons down the left edge open the page thumbnails, the document's bookmarks, search results, comments and signatures. Drag a thumbnail to move a page; the same panel is where Organize ▸ \"Open Pages panel to reorder by drag\" takes you."),
                new Heading("Selecting and copying text"),
                new Bullets(new[]
                {
                    "Drag across the text you want. Keep dragging past the top or bottom of the window and the document scrolls with you, across as many pages as you like.",
                    "Ctrl+A selects all the text in the document; Ctrl+C copies it. On a long document it takes a moment to read every page, and the copy waits until it has.",
                    "If nothing on a page will select, it is a picture of text — a scan. ⋯ ▸ Recognize text (OCR) turns it into real text.",
                }),
            }),

        new HelpTopic("find", "Finding text", "Searching a document, and what to do when nothing is found.", "find search text f3 highlight scanned ocr",
            new HelpBlock[]
            {
                new Para("Ctrl+F opens the Find box. Press Enter or F3 for the next match and Shift+F3 for the previous one; every match is listed in the side panel, so you can see them all at once."),
                new Note("Finding nothing in a document you can plainly read usually means the pages are pictures of text — a scan. Run Organize ▸ Recognize text (OCR) first, then search again."),
            }),

        new HelpTopic("comments", "Comments and mark-up", "Highlighting, notes, drawing, and how to stop.", "comment annotate highlight underline strike sticky note text box pen ink rectangle ellipse arrow colour delete",
            new HelpBlock[]
            {
                new Para("The Comment button holds the mark-up tools: highlight, underline, strike out and squiggly underline for text you have selected, and sticky notes, text boxes, a freehand pen, rectangles, ellipses, lines and arrows for anywhere on the page. The colour for new marks is at the bottom of the same menu, and the little dot on the button shows which colour is set."),
                new Para("A mark-up tool stays chosen until you put it away, so you can make several marks in a row. Press Esc, or choose \"Stop commenting\", when you are finished."),
                new Note("Choosing another tool — Form, Sign, Redact or Edit — puts the comment tool away by itself and tells you so in the strip at the bottom of the page. You will never find yourself dropping sticky notes when you meant to place a field."),
                new Para("The Comments button in the side panel lists everything on the document; click an entry to go to it. Ctrl+Z takes back the last comment you made."),
                new Para("Comments are saved into the PDF when you save, and anyone else's reader will show them."),
            }),

        new HelpTopic("fill", "Filling in a form", "Typing into a form somebody sent you, and saving it.", "form fill field checkbox radio dropdown list tab highlight clear flatten print",
            new HelpBlock[]
            {
                new Para("Click a field and type. Tab moves to the next field, Shift+Tab to the previous one. Check boxes and radio buttons answer to the mouse or the space bar, and a drop-down opens with a click."),
                new Bullets(new[]
                {
                    "Organize ▸ Highlight form fields tints every field so you can see what is left to fill in.",
                    "Organize ▸ Clear form empties the whole form.",
                    "Organize ▸ Flatten form fields turns the answers into part of the page — nobody can change them afterwards, and every reader prints it the same way.",
                }),
                new Para("Save with Ctrl+S as usual. If you are sending the form back to somebody who will read it rather than process it, flattening first is the safe choice."),
                new Note("Government forms from IRCC, the CRA and other agencies often behave differently — they calculate, validate and carry a barcode. Those are covered in \"Government forms\"."),
            }),

        new HelpTopic("xfa", "Government forms (IRCC, CRA and other LiveCycle forms)", "Forms that calculate, check themselves, and are submitted from inside the document.", "xfa livecycle ircc cra imm5532 dynamic form validate submit barcode xml data acrobat reader",
            new HelpBlock[]
            {
                new Para("Canadian immigration and tax forms, and many others built with Adobe LiveCycle, are not ordinary PDFs: the real form is XML inside the file, with its own rules, calculations and barcode. Readers that cannot run them show a grey page telling you to install Adobe Reader."),
                new Para("DalraTor lays these forms out and runs their rules itself. You fill the form in the normal way; fields that calculate update as you type, sections that appear only when they apply appear as you answer, and the barcode at the end of the form is regenerated from your answers."),
                new Heading("Checking the form"),
                new Para("Organize ▸ Check this form runs the form's own validation — the same checks the agency's reader would run — and lists anything it objects to. Do this before you send it."),
                new Heading("Sending the form"),
                new Steps(new[]
                {
                    "Fill the form in and check it.",
                    "Choose Organize ▸ Send this form.",
                    "Read the dialog: it names where the form will be sent, what will be sent, and whether the connection is secure.",
                    "Choose Send, or Cancel to stop. Nothing leaves your computer until you press Send.",
                }),
                new Note("Some agencies want the filled PDF by email or through a portal upload instead of the form's own Send button. Follow the agency's instructions — saving the filled form and attaching it works as it always did."),
                new Heading("Moving answers between copies"),
                new Para("Organize ▸ Export form data writes your answers to an XML file, and Import form data reads one back in. This is how you carry answers from a draft to a fresh copy of a form, or keep a record of what you sent."),
            }),

        new HelpTopic("makeform", "Making a form", "Adding fields to a document so other people can fill it in.", "prepare form create field text checkbox radio button dropdown list signature field properties required read-only",
            new HelpBlock[]
            {
                new Para("The Form button turns on Prepare Form. The panel on the right holds the kinds of field you can add; pick one and drag a rectangle on the page where it belongs."),
                new Para("Click a field to select it. Drag it to move, drag a corner to resize, and press Delete to remove it. The panel shows its properties: the name, the tooltip, whether it is required or read-only, alignment, and for text fields whether it takes several lines or is combed into boxes."),
                new Bullets(new[]
                {
                    "Give fields meaningful names — they are what the answers are called when the form data is exported.",
                    "A signature field gives whoever receives the document somewhere to sign.",
                    "Press Esc to deselect, and click the Form button again when you are done.",
                }),
            }),

        new HelpTopic("edit", "Changing text on the page", "Editing the words in a document that has no form fields.", "edit text paragraph retype font change wording typo",
            new HelpBlock[]
            {
                new Para("The Edit button lets you change the words on a page. Click a paragraph, retype it, and press Ctrl+Enter — or click elsewhere — to apply. Esc abandons the change and Ctrl+Z takes back the last one."),
                new Para("The replacement keeps the original font, size and colour where the document embeds enough of the font to do so. If it cannot, you are told rather than being given something that looks wrong."),
                new Note("This edits the text as it sits on the page. A document whose pages are scans has no text to edit until you run OCR, and even then the recognised text sits behind the picture."),
            }),

        new HelpTopic("undo", "Undoing a change", "Taking back anything you have done to a document.", "undo redo ctrl+z ctrl+y mistake revert back history",
            new HelpBlock[]
            {
                new Para("Ctrl+Z takes back the last change, whatever it was: a deleted page, a field you filled in, a watermark, a comment, an edit to the text on the page. Ctrl+Y — or Ctrl+Shift+Z — puts it back. The Organize menu names what each would do, so you can see what you are about to take back before you do."),
                new Para("The history runs from when the document was opened and survives saving. It is held in memory, so a very large document keeps fewer steps than a small one."),
                new Note("While you are typing in a form field or a paragraph, Ctrl+Z belongs to the box you are typing in, as it does everywhere else in Windows. Click away first, then Ctrl+Z takes back the whole change."),
                new Para("Two things cannot be undone, and both say so first: applying redactions, which is the point of them, and saving over the original file."),
            }),

        new HelpTopic("pages", "Rearranging pages", "Rotating, deleting, inserting, extracting and merging.", "organize page rotate delete insert blank extract merge combine reorder drag split compress reduce size save as",
            new HelpBlock[]
            {
                new Para("Everything here is under the Organize button."),
                new Bullets(new[]
                {
                    "Rotate page left / right turns the current page in the file itself.",
                    "Delete page removes the page you are on.",
                    "Insert blank page after this one, and Insert pages from file, add pages.",
                    "Extract page saves the current page as its own PDF.",
                    "Open Pages panel to reorder by drag shows the thumbnails; drag them into the order you want.",
                    "Crop pages hides the margins of the sheet; Remove cropping puts them back.",
                    "Split into separate files breaks a long document up — one file per page, every so many pages, at each bookmark, or at pages you choose.",
                    "Merge files into a new PDF joins several documents into one.",
                    "Reduce file size rewrites the document more compactly — useful when a portal refuses an upload for being too large.",
                    "Export to Word and Export to Excel take the text out to Office; see \"Sending a document to Word or Excel\".",
                }),
                new Para("None of this touches the file on disk until you save."),
            }),

        new HelpTopic("stamps", "Watermarks, headers and page numbers", "Marking a document as a draft, and numbering it.", "watermark draft confidential header footer page number bates numbering stamp logo remove",
            new HelpBlock[]
            {
                new Para("Organize ▸ Watermarks and numbering holds three things, and a way to undo all of them."),
                new Heading("Watermark"),
                new Para("A word across the page — DRAFT, CONFIDENTIAL, a client's name — or a picture, at whatever angle, size and transparency you choose. Pick the pages it goes on in the Pages box: all, 1-5, 2,4,9-, odd or even."),
                new Note("\"Behind the page content\" sounds like what you want and usually is not: most pages paint themselves a white background, which hides anything behind it completely. Leave it unticked and turn the opacity down instead."),
                new Heading("Header and footer"),
                new Para("Six slots, three at the top and three at the bottom. As well as plain text they take <<page>>, <<pages>>, <<date>>, <<time>>, <<file>> and <<title>>, which are filled in on each page. \"First page is numbered\" is there for documents that start at something other than one."),
                new Heading("Bates numbering"),
                new Para("One unbroken sequence stamped across a set of documents, the way a law firm or a regulator asks for it: a prefix, a number padded to a fixed width, and a suffix. When it finishes it tells you the number the next document should start at, so a bundle keeps running."),
                new Heading("Taking them off"),
                new Para("\"Remove the ones we added\" takes off every watermark, header, footer and Bates number this program put on, and leaves the document itself exactly as it was. Anything stamped in by other software is part of the page now and cannot be told apart from it."),
                new Para("None of this touches the file on disk until you save."),
            }),

        new HelpTopic("export", "Sending a document to Word or Excel", "Getting the text out so it can be edited somewhere else.", "export word excel docx xlsx convert office spreadsheet table editable",
            new HelpBlock[]
            {
                new Para("Organize ▸ Export to Word writes a .docx, and Export to Excel writes an .xlsx. Both open as soon as they are written."),
                new Para("What comes out is editable text: paragraphs keep their font, size and colour, headings stay headings, tables come out as tables and pictures come with them."),
                new Note("A PDF records where every character landed and nothing about why. The export is therefore a reading of the page, not a copy of it — the words are right, the layout is our best guess, and complicated pages need tidying up afterwards. It is a starting point, and a good one, but check it before it goes to a client."),
                new Para("Organize ▸ Save pages as pictures writes one PNG per page, at whatever detail you choose — for pasting a page into an email or a slide, where a PDF is no use. A picture of a page has no text in it, so nothing in it can be searched or read out."),
                new Para("Excel gets one sheet per table. Figures come across as numbers — including ones written as 1,234.50, $42 or (19.00) for a negative — so a column still adds up. If the document has no tables at all you are told before anything is written."),
            }),

        new HelpTopic("compare", "Comparing two documents", "Finding what changed between one version and the next.", "compare difference diff version changed revision two files what changed",
            new HelpBlock[]
            {
                new Para("Organize ▸ Compare with another file asks for the older version and then lists what is different: words added, words removed, whole pages inserted or deleted, and which page each change is on."),
                new Para("Pages are matched up before anything is compared, so a page inserted near the front does not make every page after it look rewritten."),
                new Note("This compares the words. Two pages that read the same and look nothing alike come out equal — a change of font, colour or layout is not reported. Saying so plainly beats claiming a precision we do not have."),
                new Para("\"Save the report\" writes the whole list to a text file, which is the practical way to work through more than a handful of changes."),
            }),

        new HelpTopic("attachments", "Files attached to a document", "Opening, saving, adding and removing what a PDF carries inside it.", "attachment attached file embedded open save add remove panel",
            new HelpBlock[]
            {
                new Para("A PDF can carry other files inside it — a spreadsheet behind a report, the data a form was filled from. The paperclip at the left edge opens the panel that lists them, with their size and where they came from."),
                new Bullets(new[]
                {
                    "Click an attachment to open it, or use Save as… to put it somewhere first.",
                    "Add… attaches a file to this document.",
                    "Remove takes one out; Ctrl+Z puts it back until you save.",
                }),
                new Note("Opening an attachment runs whatever program Windows uses for that kind of file. A file that arrived inside a document is a file from a stranger, so you are asked first. If you were not expecting an attachment, do not open it."),
                new Para("Anything you attach travels inside the PDF, so everyone who receives the file receives it too. That cuts both ways: before sending a document on, it is worth opening this panel to see what is in there."),
            }),

        new HelpTopic("scan", "Scanning, and pictures into a PDF", "Getting paper and photographs into a document.", "scan scanner feeder flatbed adf import pictures images jpeg png bmp camera phone receipt",
            new HelpBlock[]
            {
                new Para("Organize ▸ Scan takes pages straight off a scanner. Choose the scanner, the glass or the feeder, how much detail, and whether to recognise the text afterwards; then say where to keep the PDF."),
                new Bullets(new[]
                {
                    "The feeder scans everything in it, one page after another, until it runs out.",
                    "300 dpi is right for almost everything. 600 is slower and much larger; 150 is fine for something you only need to read.",
                    "Black and white makes the smallest files for ordinary printed pages; use colour when the colour matters.",
                }),
                new Note("A scan is a picture of a page. Tick \"recognise the text\" and the words are put behind the picture, so the document can be searched, selected and copied — this is the same as Organize ▸ Recognize text, and it can always be done later."),
                new Heading("Pictures you already have"),
                new Para("Organize ▸ Create a PDF from pictures does the same thing with files: photographs of a receipt, pages somebody sent as JPEGs, a screenshot. They go in one to a page, in the order you choose them."),
                new Para("Tell it what resolution the pictures are and each page comes out the size of the real paper — a 300 dpi scan of a letter becomes a letter-sized page. Or put them all on Letter or A4 sheets instead."),
                new Para("Nothing is re-encoded on the way in: a JPEG goes into the document as the same bytes it arrived as, so nothing is lost and nothing is added."),
                new Heading("If no scanner is found"),
                new Para("Windows has to know about the scanner, not just the printer — a multifunction printer often has to be added twice, once as a printer and once as a scanner. If the pages are already on the computer as pictures, use Create a PDF from pictures instead."),
            }),

        new HelpTopic("ocr", "Scanned documents", "Turning a picture of text into text you can search and copy.", "ocr scan recognize text searchable image tesseract language",
            new HelpBlock[]
            {
                new Para("A scan is a photograph of a page: you can read it, but the computer sees only dots. Organize ▸ Recognize text (OCR) reads the pages and puts the words behind the picture, so the document looks exactly the same but can be searched, selected and copied."),
                new Para("Recognition takes a moment per page and is never perfect — check anything that matters, particularly numbers. Save the document afterwards to keep the result."),
            }),

        new HelpTopic("fillsign", "Filling in and signing by hand", "Typing on a page that has no form fields, and putting your signature on the line.", "fill sign signature initials handwriting draw type scan tick cross date form no fields",
            new HelpBlock[]
            {
                new Para("Plenty of documents are not forms: a letter with a line at the bottom, a printed agreement, a page somebody scanned. The Sign menu fills those in."),
                new Bullets(new[]
                {
                    "Your signature and Your initials place your saved signature — click where it goes, or drag out how big it should be.",
                    "Type on the page puts a line of text wherever you click.",
                    "Tick and Cross answer a printed box.",
                    "Today's date writes the date.",
                }),
                new Para("Esc puts the tool away when you are done. Ctrl+Z takes back anything you placed, and each one can be removed later from the Comments panel."),
                new Heading("Making your signature"),
                new Para("The first time you place one, you are asked to make it, three ways: draw it with the mouse or a pen, type your name and have it set in handwriting, or take it from a photograph or scan of your real signature on paper."),
                new Para("Whichever way, what goes on the page is ink with nothing behind it — the line you are signing on still shows through, rather than being covered by a white box. From a photograph, the paper is removed and only the ink is kept."),
                new Para("Your signatures are saved on this computer, in the application's own folder. They are never uploaded and are not shared with anyone else who uses this machine. \"Create or change your signature\" makes another one."),
                new Note("This is a picture of a signature, which is what almost every form asks for. It is not a digital signature and proves nothing about who placed it. When you need that — a document that can be checked years later — use Sign with a certificate, in the same menu. The two are often wanted together."),
            }),

        new HelpTopic("sign", "Signing a document", "Adding a digital signature, and reading somebody else's.", "sign signature certificate pfx p12 timestamp certify approve verify valid trusted ltv",
            new HelpBlock[]
            {
                new Para("A digital signature seals the document: anyone can check afterwards that it came from you and that not a byte has changed since. If what you want is a picture of your signature on a line — which is what most forms ask for — that is \"Filling in and signing by hand\" instead."),
                new Steps(new[]
                {
                    "Press Sign, then drag a rectangle where the signature should appear.",
                    "Choose your certificate. Certificates installed on this PC are listed; a PFX or P12 file can be picked instead.",
                    "Add a reason and a place if you want them recorded.",
                    "Leave \"Add a trusted timestamp\" ticked — it keeps the signature checkable after your certificate expires.",
                    "Press \"Sign and save as…\" and choose where the signed copy goes.",
                }),
                new Note("The signed document is saved as a new file, with anything you had not yet saved included in it. The original is left alone."),
                new Heading("Certifying instead of approving"),
                new Para("An approval signature says you approve the document. A certifying signature, only possible as the first signature, additionally says what anyone may do afterwards: nothing, fill in forms and sign, or that plus annotate."),
                new Heading("Signatures somebody else made"),
                new Para("A document that arrives signed shows a bar across the top and a Signatures panel: who signed, when, whether the document has been altered since, and whether the signer's certificate is trusted on this PC. \"Not trusted\" is not the same as invalid — it means this computer has no reason to believe the certificate belongs to who it says."),
                new Para("⋯ ▸ Add long-term validation data embeds what a reader will need to check the signatures years from now, after the authority's own records have moved on: the certificates, their revocation lists, and — for the authorities that have stopped publishing lists — a signed answer from the issuer's OCSP responder saying the certificate was good at the time."),
                new Para("If an issuer says outright that a certificate has been revoked, you are told. The answer is embedded anyway, so the revocation travels with the document instead of being discovered by whoever opens it next year."),
            }),

        new HelpTopic("redact", "Redacting", "Removing information for good.", "redact black out remove secret confidential censor apply marks search redaction",
            new HelpBlock[]
            {
                new Para("Redaction takes text, pictures and drawings out of the file. Covering something with a black rectangle does not: the words stay underneath, and anybody can copy them out."),
                new Steps(new[]
                {
                    "Press Redact, then mark what should go — drag over areas, mark text you have selected, or use \"Find and mark every occurrence\" to catch a name or a number throughout the document.",
                    "Check the marks. The badge on the button counts them, and \"Undo the last mark\" and \"Remove all marks\" tidy up.",
                    "Choose \"Apply redactions…\" and confirm.",
                    "Save the result — ideally with Save as, so the unredacted original survives until you are sure.",
                }),
                new Note("Applying redactions cannot be undone. What was marked is gone from the file: removed from the page content, not painted over."),
            }),

        new HelpTopic("protect", "Passwords and permissions", "Locking a document, and what the locks are worth.", "password protect permission encrypt security owner user print copy restrict aes",
            new HelpBlock[]
            {
                new Para("⋯ ▸ Password and permissions sets who can open the document and what they may do with it."),
                new Bullets(new[]
                {
                    "A password to open the document encrypts it: without the password there is nothing to read.",
                    "A permissions password leaves the document readable but restricts printing, copying, editing and so on. Readers honour these restrictions; they are a statement of intent rather than a wall.",
                }),
                new Note("Nobody can recover a document whose open password has been lost — not us, not anybody. Keep it somewhere you trust before you close the file."),
            }),

        new HelpTopic("print", "Printing", "Getting the document onto paper.", "print printer copies range scale paper",
            new HelpBlock[]
            {
                new Para("Ctrl+P, or the printer button, opens the print dialog: printer, copies, which pages, and how the page is fitted to the paper."),
                new Para("Comments and filled-in fields print as they appear on screen. If you want to be certain a recipient's printer does the same, flatten the form first (Organize ▸ Flatten form fields)."),
            }),

        new HelpTopic("access", "Accessibility and archiving", "Making a document readable by a screen reader, and making it last.", "accessibility screen reader tagged tag structure alt text pdf/a pdfa archive language title wcag section 508 aoda",
            new HelpBlock[]
            {
                new Para("⋯ ▸ Accessibility check looks at the document the way somebody who cannot see it would meet it: is there a structure to follow, a title to announce, a language to pronounce it in, a description of each picture, and real text rather than a photograph of text."),
                new Heading("Fixing what can be fixed"),
                new Para("\"Fix what can be fixed\" tags the document: each paragraph becomes a paragraph, each larger line a heading, each picture a figure, and the title and language are set. That reading order is worked out from the page, so read it through afterwards."),
                new Note("Two things no program can do for you. A picture needs somebody to write what it shows. And a scanned page has no text at all until you run Organize ▸ Recognize text (OCR) — until then there is nothing for a reader to read."),
                new Para("A document that already has a structure is left alone, and only its title and language are set: a structure somebody made by hand is worth more than one we would guess at."),
                new Heading("PDF/A"),
                new Para("⋯ ▸ Save as PDF/A writes an archival copy — everything needed to draw the page lives inside the file, including a definition of what its colours mean. PDF/A-2b looks the same forever; PDF/A-2a is that and readable by a screen reader, so it needs a tagged document."),
                new Para("If something in the document cannot conform — a font that is not embedded, encryption, attachments — the copy is still written, without the claim of conformance, and you are told exactly what stood in the way. A file that says it is PDF/A and is not will be rejected by whoever checks it."),
            }),

        new HelpTopic("account", "Your account, licence and updates", "Signing in, what a licence covers, and how updates arrive.", "account sign in out licence license subscription trial update install version activate device email password",
            new HelpBlock[]
            {
                new Para("The chip at the top right shows who is signed in. Click it for your plan, to open the licence dialog, or to sign out. Signed out, it offers to sign in."),
                new Para("An account is per person, and each person's licence covers the computers they use. New accounts are set up at pdf.garrobex.example; ⋯ ▸ Licence has the sign-in fields and a link to the sign-up page."),
                new Heading("Updates"),
                new Para("The application looks for updates by itself and installs them quietly in the background; you will simply have the newer version the next time you start it. ⋯ ▸ Check for updates… looks straight away and offers \"Install now\"."),
                new Para("An update replaces the version you have — it never leaves two copies installed, and your settings, recent files and sign-in are kept."),
            }),

        new HelpTopic("keys", "Keyboard shortcuts", "The whole list.", "keyboard shortcut hotkey key ctrl accelerator",
            new HelpBlock[]
            {
                new Heading("Files"),
                new KeyTable(new[]
                {
                    "Ctrl+O | Open",
                    "Ctrl+S | Save",
                    "Ctrl+Shift+S | Save as",
                    "Ctrl+P | Print",
                    "Ctrl+W | Close this tab",
                    "Ctrl+Tab | Next tab",
                    "Ctrl+Shift+Tab | Previous tab",
                }),
                new Heading("Moving around"),
                new KeyTable(new[]
                {
                    "Page Down / Page Up | Next / previous page",
                    "Home / End | First / last page",
                    "Space | Down a screenful",
                    "Arrow keys | Scroll, or turn the page in single-page layout",
                }),
                new Heading("Zoom"),
                new KeyTable(new[]
                {
                    "Ctrl++ / Ctrl+- | Zoom in / out",
                    "Ctrl+0 | Fit the page",
                    "Ctrl+1 | 100%",
                    "Ctrl+2 | Fit the width",
                    "Ctrl+Shift++ / Ctrl+Shift+- | Rotate the view",
                }),
                new Heading("Text and searching"),
                new KeyTable(new[]
                {
                    "Ctrl+F | Find",
                    "F3 / Shift+F3 | Next / previous match",
                    "Ctrl+A | Select all the text in the document",
                    "Ctrl+C | Copy the selection",
                }),
                new Heading("Undo"),
                new KeyTable(new[]
                {
                    "Ctrl+Z | Undo",
                    "Ctrl+Y or Ctrl+Shift+Z | Redo",
                }),
                new Heading("Tools"),
                new KeyTable(new[]
                {
                    "Esc | Put the current tool away, or clear the selection",
                    "Ctrl+Enter | Apply a text edit",
                    "Delete | Remove the selected form field",
                    "F1 | This help",
                }),
            }),

        new HelpTopic("trouble", "When something goes wrong", "Getting help, and what we can see from here.", "support help problem bug crash log report privacy contact email troubleshoot",
            new HelpBlock[]
            {
                new Para("Write to support@garrobex.example. Say what you were doing and what happened; if a particular document is involved, say whether you can send it."),
                new Para("⋯ ▸ Open log folder opens the application's own log. Attaching the newest file to your email saves a round trip."),
                new Heading("What we are sent automatically"),
                new Para("If the application falls over, it records what broke — the fault, where in our own code it happened, and which version and edition of Windows you are on — and sends that the next time it starts. File names, folder names, email addresses and anything you typed are removed before it is written, let alone sent. Your documents never leave your computer."),
                new Heading("If a document will not open"),
                new Bullets(new[]
                {
                    "A damaged file often still opens: we repair what we can and say so.",
                    "\"Password\" means what it says — the document is encrypted and needs the password it was made with.",
                    "If a page looks wrong, send us the file if you are able to. A page that renders incorrectly is a bug in our engine and we want it.",
                }),
            }),
    };
}
