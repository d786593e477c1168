# Uploads, the Word editor and QR codes.
import os, re
from urllib.parse import urljoin
from conftest import Client, ROOT

FILES = os.path.join(ROOT, "src", "view", "App_Data", "data", "files")


def stored(address):
    return open(os.path.join(FILES, *re.split(r"\\+|%5c", address)), "rb").read()


def test_ckeditor_upload_stores_the_file(admin):
    for url, link in (("view/ckeUpload.aspx", "../view/file.aspx"), ("mvc/ckeUpload", "../mvc/file")):
        answer = admin.post(url + "?CKEditorFuncNum=7", files={"upload": ("a.txt", b"hello", "text/plain")}).text
        address = re.fullmatch(r"<script language=javaScript>parent\.CKEDITOR\.tools\.callFunction\(\"7\",'(.+)',''\);</script>", answer).group(1)
        assert address.startswith(link + "?name=a.txt&contentType=text%2fplain&file=")
        assert stored(address.split("file=")[1]) == b"hello"
        sent = admin.get(urljoin(url, address))
        assert sent.content == b"hello" and sent.headers["Content-Type"].startswith("text/plain")
        assert admin.get(urljoin(url, address.split("file=")[0]) + "file=..%5c..%5ccolloa.sql").text == "error# invalid file"
        answer = admin.post(url + "?CKEditorFuncNum=7&type=image", files={"upload": ("a.txt", b"hello", "text/plain")}).text
        assert "alert('invalid type')" in answer


def test_ckeditor_upload_needs_a_session(client):
    assert client.post("mvc/ckeUpload", files={"upload": ("a.txt", b"x", "text/plain")}).text == "error# invalid session"


def test_field_files_are_stored_and_reported(admin):
    files = [("f", ("a.txt", b"one", "text/plain")), ("g", ("b.doc", b"two", "application/msword"))]
    for url in ("view/fieldFileX.ashx?field=dbf.links", "view/fieldFile.aspx?_ajax=1&field=dbf.links"):
        calls = re.findall(r'parent\.onFieldFileUploaded\("dbf\.links", "([^"]+)", "([^"]+)", "(\w+)", "([^"]+)", (\d+)\);', admin.post(url, files=files).text)
        assert [c[:3] + (c[4],) for c in calls] == [("text/plain", "a.txt", "txt", "3"), ("application/msword", "b.doc", "doc", "3")]
        assert [stored(c[3]) for c in calls] == [b"one", b"two"]
    assert admin.post("view/fieldFileX.ashx", files={"f": ("x.exe", b"x")}).text == "error# not allowed of .exe file"
    assert admin.post("view/fieldFileX.ashx", files={"f": ("X.EXE", b"x")}).text == "error# not allowed of .EXE file"
    assert admin.post("view/fieldFile.aspx?_ajax=1", files={"f": ("X.Bat", b"x")}).text == 'alert("not allowed of .Bat file");'
    for url in ("view/fieldFileX.ashx?prefix=a/", "view/fieldFile.aspx?_ajax=1&prefix=a/"):
        assert "invalid prefix" in admin.post(url, files={"f": ("a.txt", b"x")}).text


def test_field_file_page_posts_back(admin):
    page = admin.get("view/fieldFile.aspx?n=3&type=image&field=dbf.pic").text
    assert "<div id=\"inform\"><script language=javaScript>display(3);</script></div>" in page and 'value="image"' in page
    state = dict(re.findall(r'name="(__\w+)" id="__\w+" value="([^"]*)"', page))
    answer = admin.post("view/fieldFile.aspx?field=dbf.pic", data=state, files={"file": ("p.png", b"png", "image/png")}).text
    assert re.search(r'parent\.onFieldFileUploaded\("dbf\.pic", "image/png", "p\.png", "png", ', answer)


def test_field_file_without_session_needs_a_listed_referrer(client):
    answer = client.post("view/fieldFileX.ashx", files={"f": ("a.txt", b"x")}, headers={"Referer": "http://elsewhere.test/"}).text
    assert answer == "error# invalid session and no right on elsewhere.test"
    assert client.post("view/fieldFileX.ashx", files={"f": ("a.txt", b"x")}).text == "error# invalid session and no right on "


def test_word_editor_saves_and_loads(admin):
    for url in ("addon/wordEditor.aspx", "view/wordEditor.aspx", "mvc/wordEditor"):
        answer = admin.post(url + "?save=1&field=dbf.doc&name=Report", files={"file1": ("r.doc", b"DOC", "application/msword")}).text
        name = re.match(r"sFile='(fixed%5c[\w-]+\.doc)';opener\.document\.getElementById\('dbf\.doc'\)\.innerHTML=", answer).group(1)
        assert stored(name) == b"DOC"
        document = admin.get(urljoin(url, re.search(r"href='([^']+)'", answer).group(1)))
        assert document.content == b"DOC" and document.headers["Content-Disposition"] == 'attachment; filename="Report.doc"'
        admin.post(url + "?save=1&file=mine.doc", files={"file1": ("r.doc", b"MINE")})
        assert admin.get(url + "?load=1&file=mine.doc").content == b"MINE"
        assert admin.get(url + "?load=1&file=none.doc&template=mine.doc").content == b"MINE"
        assert admin.get(url + "?load=1").content.startswith(b"{\\rtf1")
        assert "error# invalid file" in admin.get(url + "?load=1&file=../../colloa.sql").text
        assert "<title>dbf.doc - wordEditor</title>" in admin.get(url + "?field=dbf.doc").text
        page = admin.get(url, params={"field": "o'k", "name": "Q&A"}).text
        assert "<title>Q&amp;A - wordEditor</title>" in page and "getElementById('o\\u0027k')" in page


def test_word_editor_needs_a_session(client):
    assert client.get("view/wordEditor.aspx?load=1").text == '<div class="error">error# invalid session</div>'


def test_qr_code_written_and_read_back(admin):
    address = admin.get("addon/qrCode.aspx?code=Hello%20QR").text
    match = re.fullmatch(r"\.\./view/file\.aspx\?name=qrCode\.jpg&amp;contentType=image%2Fjpeg&amp;file=(\d+\\\d+\\[\w-]+\.jpg)", address)
    assert admin.get("addon/qrCode.aspx", params={"file": match.group(1)}).text == "Hello QR"
    image = admin.get(urljoin("addon/qrCode.aspx", address.replace("&amp;", "&"))).content
    assert stored(match.group(1)) == image
    answer = admin.post("view/ckeUpload.aspx?CKEditorFuncNum=1", files={"upload": ("qr.jpg", image, "image/jpeg")}).text
    assert admin.get("addon/qrCode.aspx", params={"file": re.search(r"file=([^']+)'", answer).group(1).replace("%5c", "\\")}).text == "Hello QR"
    assert admin.get("addon/qrCode.aspx?code=Second&file=qr.jpg").text.endswith("&amp;file=qr.jpg")
    assert admin.get("addon/qrCode.aspx?file=qr.jpg").text == "Second"
    assert admin.get("addon/qrCode.aspx?code=x&file=../../x.jpg").text == "error# invalid file"
    assert admin.get("addon/qrCode.aspx?file=../../colloa.sql").text == "error# invalid file"
