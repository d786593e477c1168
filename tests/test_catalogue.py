# Catalogue, item, search and field-source screens.
import base64
from conftest import Client, body, query


def test_catalogue1_by_sid_and_name_with_posted_fields(admin):
    for url in ("view/catalogue1.aspx?sid=101", "mvc/catalogue1?name=notice"):
        assert body(admin.post(url, data={"comment": "hello"}).text) == '<div class="notice">Notice for everyone hello</div>'
    assert "New expense policy" in admin.get("mvc/catalogue1?name=news").text


def test_catalogue1_rights_and_ajax(client):
    assert client.get("mvc/catalogue1?sid=101&_ajax=1").text == '<div class="notice">Notice for everyone [!comment]</div>'
    assert client.get("view/catalogue1.aspx?sid=100&_ajax=1").text == "error# no right"
    answer = client.get("view/catalogue1.aspx?sid=101&_ajax=1", headers={"Referer": "http://elsewhere.test/"}).text
    assert answer == "error# invalid session and no right for system.webService on elsewhere.test"
    client.login("guest", "guest123")
    assert "error# no right" in client.get("view/catalogue1.aspx?sid=100").text
    assert "Notice for everyone" in client.get("view/catalogue1.aspx?sid=101").text


def test_catalogue_ex_frames_the_first_child(admin):
    for url in ("view/catalogueEx.aspx?sid=110", "mvc/catalogueEx?sid=110"):
        assert '<iframe src="catalogue.aspx?sid=111&name=documents.policies">' in admin.get(url).text
    assert body(admin.get("view/catalogueEx.aspx?sid=100").text) == '<div class="catalogue"></div>'
    query("insert into rightX(objectType, objectSid, userX, rightX) values ('catalogueX', 111, 2, 1)")
    guest = Client(admin.base).login("guest", "guest123")
    for url in ("view/catalogueEx.aspx?sid=110", "mvc/catalogueEx?sid=110"):
        assert "error# no right" in guest.get(url).text and "iframe" not in guest.get(url).text
    query("delete from rightX where objectSid=111")


def test_item_and_print_show_one_record(admin):
    for url in ("view/item.aspx?catalogue=100&objects=2", "mvc/item?catalogue=100&objects=2", "view/print.aspx?catalogue=100&objects=2", "mvc/print?catalogue=100&objects=2"):
        assert '<div class="item"><h3>New expense policy</h3><p>Expenses are filed through the workflow.</p></div>' in admin.get(url).text
    assert "<h3>Holiday schedule</h3>" in admin.get("view/item.aspx?catalogue=0&modello=postX&objects=3").text
    assert "error# no record 9" in admin.get("mvc/item?catalogue=100&objects=9").text


def test_item_needs_the_right(client):
    client.login("guest", "guest123")
    page = client.get("view/item.aspx?catalogue=100&objects=2").text
    assert "error# no right" in page and "expense" not in page


def test_finders_return_only_matching_rows(admin):
    page = admin.get("view/finder.aspx?catalogue=100&field=subject&words=policy&name=R%26D").text
    assert "New expense policy" in page and "Office closed" not in page and "<title>R&amp;D</title>" in page and 'eWords.value="policy";' in page
    page = admin.get("view/finder.aspx", params={"catalogue": 100, "field": "subject", "words": 'say "hi"'}).text
    assert 'eWords.value="say \\"hi\\"";' in page and 'var _sCriteria="subject like \\u0027%say \\"hi\\"%\\u0027";' in page
    page = admin.get("view/finder.aspx?catalogue=100&field=createdTime&fieldType=date&words2=2026-12-01").text
    assert "Office closed" in page and "New expense policy" not in page
    assert "Input string was not in a correct format." in admin.get("view/finder.aspx?catalogue=100&field=sid&fieldType=number&words=ten").text
    page = admin.get("mvc/finderEx?catalogue=100&criteria=sid%3E0&orderBy=sid%20desc").text
    assert page.index("New expense policy") < page.index("Office closed")


def test_developer_opens_public_catalogues_with_the_posted_body(client):
    for url in ("view/developer.ashx", "mvc/developer?sid=950002"):
        assert client.post(url, data="a=1&b=2").text == '<pre class="developer">a=1&amp;b=2</pre>'
    assert 'id="login"' in client.get("mvc/developer?sid=100").text


def test_cms_pages_open_without_signing_in(client):
    assert client.get("cms/default.aspx").text == '<div class="cms">[!active.post]<h3>Holiday schedule</h3></div>'
    assert client.get("cms/category.aspx?sid=3").text == '<div class="cms">[!active.post]<h3>Holiday schedule</h3></div>'
    assert client.get("cms/category.aspx?sid=1").text == "<html><body>invalid request</body></html>"


def test_field_sources(admin):
    assert admin.get("view/fieldScalar.aspx?source=select%20count(*)%20from%20userX").text == "2"
    assert admin.get("view/fieldScalar.aspx?source=select%20name%20from%20userX%20order%20by%20sid").text == "Administrator"
    assert admin.get("view/fieldSource.aspx", params={"source": 'select sid,name from userX where name="Guest"'}).text == '<ul class="list"><li value="2">Guest</li></ul>'
    assert admin.get("view/fieldSource.aspx", params={"source": "select sid,name,psid,stype from catalogueX where sid=111"}).text == '<ul class="tree"><li value="111" psid="110">documents.policies</li></ul>'
    assert 'class="priority"' in admin.get("view/fieldSource.aspx?source=priority:x").text


def test_field_source_without_session(client):
    assert client.get("view/fieldSource.aspx?source=priority").text == '<div class="error">error# invalid session</div>'


def test_user_lists_and_im_form(admin):
    for url in ("flow/participants.aspx", "flow/responsor.aspx"):
        assert '<div id="oUserList"><ul class="users"><li id="1">Administrator</li><li id="2">Guest</li></ul></div>' in admin.get(url).text
    assert '<div id="imXform">Message to Guest</div>' in admin.get("view/imXworkflow.aspx?to=Guest").text
