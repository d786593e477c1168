# Start, sign in, sign out and the catalogue view.
import re
from urllib.parse import urljoin
from conftest import Client


def test_portal_is_served_with_its_placeholders_filled(client):
    page = client.get("default.aspx").text
    assert "error#" not in page
    assert 'href="view/catalogue.aspx?sid=100' in page
    assert "[!view]" not in page and "[!user]" not in page
    for portal in ("default.aspx", "view/default.aspx"):
        links = re.findall(r'href="([^"]+)"', client.get(portal).text)
        assert {urljoin(client.base + portal, link) for link in links[:2]} == {client.base + "view/catalogue.aspx?sid=100&name=News", client.base + "mvc/catalogue1?sid=100"}


def test_portal_keeps_app_name_and_view_type_and_redirects(client):
    answer = client.get("default.aspx?appName=demo&viewType=viewPhone")
    assert client.cookies["colloaV8.appName"] == "demo"
    assert client.cookies["colloaV8.viewType"] == "viewPhone"
    answer = client.get("default.aspx?urlRequest=view%2Fdefault.aspx", allow_redirects=False)
    assert answer.status_code == 302 and answer.headers["Location"].endswith("view/default.aspx")
    assert client.get("default.aspx?urlRequest=http%3A%2F%2Fexample.org%2F", allow_redirects=False).text == "error# invalid urlRequest"
    assert "Welcome R&amp;D" in client.get("default.aspx?net.ssid=x&net.user=R%26D").text


def test_sign_in_opens_the_session(client):
    assert 'id="login"' in client.get("view/catalogue.aspx?sid=100").text
    client.login()
    assert client.cookies["profile.sidLogin"] == "1"
    assert "Welcome Administrator" in client.get("view/default.aspx").text
    assert re.fullmatch(r"\w+", client.get("view/command.aspx?net.ssid").text)


def test_wrong_passwords_are_counted_until_refused(client):
    for _ in range(5):
        answer = client.post("view/command.aspx?system.login", data={"nameLogin": "admin", "password": "bad"}).text
        assert answer == "invalid password for admin"
    answer = client.post("view/command.aspx?system.login", data={"nameLogin": "admin", "password": "admin123"}).text
    assert answer == "failed to login over than 5 times"


def test_validation_code_is_asked_once_drawn(client):
    for url in ("view/validationCode.aspx", "mvc/validationCode"):
        image = client.get(url)
        assert image.headers["Content-Type"] == "image/jpeg" and image.content[:2] == b"\xff\xd8"
    answer = client.post("view/command.aspx?system.login", data={"nameLogin": "admin", "password": "admin123", "validationCode": "?"}).text
    assert answer == "invalid validation code"


def test_saved_cookies_sign_in(site):
    client = Client(site)
    client.cookies.set("profile.nameLogin", "admin")
    client.cookies.set("profile.password", "admin123")
    assert "Office closed on Friday" in client.get("view/catalogue.aspx?sid=100&name=News").text


def test_sign_out_closes_the_session(admin):
    assert "tagCaption" in admin.get("view/imHistory.aspx?sid=1").text
    answer = admin.get("view/command.aspx?system.logout", allow_redirects=False)
    assert answer.status_code == 302
    assert "profile.password=;" in answer.headers["Set-Cookie"]
    assert 'id="login"' in admin.get("view/catalogue.aspx?sid=100").text
    assert admin.get("view/imHistory.aspx?sid=1").text == '<div class="error">error# invalid session</div>'


def test_catalogue_view_draws_its_rows(admin):
    page = admin.get("view/catalogue.aspx?sid=100&name=News%20%26%20notes").text
    assert page.startswith("<!DOCTYPE html>") and "<h1>News &amp; notes</h1>" in page
    assert '<div class="catalogue"><table class="news"><tr><td>1</td><td>Office closed on Friday</td>' in page
    assert page.endswith("</table></div></body></html>")
    assert admin.get("view/catalogue.aspx?sid=0").text == "error# invalid request"


def test_catalogue_view_needs_the_right(client):
    client.login("guest", "guest123")
    page = client.get("view/catalogue.aspx?sid=100&name=News").text
    assert "error# no right" in page and "Office closed" not in page
