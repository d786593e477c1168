# File to text: PDF, Word, Excel and images, from files made here.
import io, json, os, zipfile
from PIL import Image, ImageDraw, ImageFont
from test_files import FILES

PAGES = ("file2text.aspx", "file2text1.ashx")


def put(name, data):
    os.makedirs(FILES, exist_ok=True)
    with open(os.path.join(FILES, name), "wb") as f:
        f.write(data)
    return name


def pdf(*pages):
    objects = ["<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [%s] /Count %d >>" % (" ".join("%d 0 R" % (4 + 2 * i) for i in range(len(pages))), len(pages)),
               "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"]
    for i, text in enumerate(pages):
        stream = "BT /F1 24 Tf 72 700 Td (%s) Tj ET" % text
        objects.append("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents %d 0 R >>" % (5 + 2 * i))
        objects.append("<< /Length %d >>\nstream\n%s\nendstream" % (len(stream), stream))
    out, offsets = b"%PDF-1.4\n", []
    for n, body in enumerate(objects, 1):
        offsets.append(len(out))
        out += b"%d 0 obj\n%s\nendobj\n" % (n, body.encode())
    xref = len(out)
    out += b"xref\n0 %d\n0000000000 65535 f \n" % (len(objects) + 1) + b"".join(b"%010d 00000 n \n" % o for o in offsets)
    return out + b"trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%d\n%%%%EOF\n" % (len(objects) + 1, xref)


def zipped(parts):
    data = io.BytesIO()
    with zipfile.ZipFile(data, "w") as z:
        for name, text in parts.items():
            z.writestr(name, text)
    return data.getvalue()


def docx(*paragraphs):
    body = "".join("<w:p><w:r><w:t>%s</w:t></w:r></w:p>" % p for p in paragraphs)
    return zipped({"[Content_Types].xml": '<?xml version="1.0"?><Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="xml" ContentType="application/xml"/></Types>',
                   "word/document.xml": '<?xml version="1.0"?><w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body>%s</w:body></w:document>' % body})


def xlsx(rows):
    def cell(r, c, v):
        ref = "%s%d" % ("ABCDEFGH"[c], r + 1)
        return '<c r="%s" t="inlineStr"><is><t>%s</t></is></c>' % (ref, v) if v else ""
    sheet = "".join('<row r="%d">%s</row>' % (r + 1, "".join(cell(r, c, v) for c, v in enumerate(row))) for r, row in enumerate(rows))
    main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main"
    rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships"
    return zipped({
        "[Content_Types].xml": '<?xml version="1.0"?><Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/xl/workbook.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"/><Override PartName="/xl/worksheets/sheet1.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"/></Types>',
        "_rels/.rels": '<?xml version="1.0"?><Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="%s/officeDocument" Target="xl/workbook.xml"/></Relationships>' % rel,
        "xl/workbook.xml": '<?xml version="1.0"?><workbook xmlns="%s" xmlns:r="%s"><sheets><sheet name="Sheet1" sheetId="1" r:id="rId1"/></sheets></workbook>' % (main, rel),
        "xl/_rels/workbook.xml.rels": '<?xml version="1.0"?><Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="%s/worksheet" Target="worksheets/sheet1.xml"/></Relationships>' % rel,
        "xl/worksheets/sheet1.xml": '<?xml version="1.0"?><worksheet xmlns="%s"><sheetData>%s</sheetData></worksheet>' % (main, sheet)})


def test_pdf_text_page_by_page(admin):
    name = put("two.pdf", pdf("First page", "Second page"))
    for page in PAGES:
        text = admin.get(f"addon/{page}?file={name}").text
        assert "First page" in text and "Second page" in text and text.index("First") < text.index("Second")


def test_docx_text(admin):
    name = put("letter.docx", docx("Dear team,", "The report is ready."))
    for page in PAGES:
        assert admin.get(f"addon/{page}?file={name}").text == "Dear team,\rThe report is ready.\r"


def test_xlsx_sheet_as_array(admin):
    rows = [("Name", "Amount", "Note"), ("Tea", "3", 'say "hi"'), ("", "", ""), ("Milk", "2", "a\\b\nc"), ("Bread", "1", "x")]
    name = put("sheet;1.xlsx", xlsx(rows))
    for page in PAGES:
        assert admin.get(f"addon/{page}?file={name}&template=array").text == '[["Tea","3","say \\"hi\\""],["Milk","2","a\\\\b\\nc"],["Bread","1","x"]]'
        assert json.loads(admin.get(f"addon/{page}?file={name}&template=array&rowStart=1").text)[1] == ["Milk", "2", "a\\b\nc"]
        assert admin.get(f"addon/{page}?file={name}&template=array&rowStart=3&rowEnd=4&colMax=2").text == '[["Milk","2"]]'


def test_image_read_by_ocr(admin):
    image = Image.new("RGB", (700, 120), "white")
    ImageDraw.Draw(image).text((20, 30), "INVOICE 2026", fill="black", font=ImageFont.truetype("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", 48))
    data = io.BytesIO()
    image.save(data, "PNG")
    name = put("scan.png", data.getvalue())
    for page in PAGES:
        assert "INVOICE 2026" in admin.get(f"addon/{page}?file={name}&language=9").text


def test_error_paths(client, admin):
    for page in PAGES:
        assert client.get(f"addon/{page}?file=a.pdf&debug=1").text == "error# invalid session"
        assert admin.get(f"addon/{page}?debug=1").text == "error# no file specified"
        assert admin.get(f"addon/{page}?file=noext&debug=1").text == "error# no file extention found"
        assert admin.get(f"addon/{page}?file=../../x.pdf&debug=1").text in ("error# invalid file specified", "error# invalid file path")
        assert admin.get(f"addon/{page}?file=a.zip&debug=1").text == "error# not supported type out of Pdf, Word, Excel or Image"
        assert admin.get(f"addon/{page}?file=a.zip").text == ""
