# Service, REST, open API, web-service proxy, SAP connector and WeChat push.
import os, re, sys, threading
from http.server import BaseHTTPRequestHandler, HTTPServer
from conftest import ROOT, query
from test_files import FILES

sys.path.insert(0, os.path.join(ROOT, "stubs"))
import wechat


def test_service_by_query_form_and_json(admin):
    assert admin.get("addon/service.ashx?package=demo.math&method=add&params=2,3").text == "5"
    assert admin.post("addon/service.ashx", data={"package": "demo.math", "method": "add", "params": "4,5"}).text == "9"
    body = '{ package:"demo.math", method:"echo", params:"{\\"a\\":1}" }'
    assert admin.post("addon/service.ashx", data=body, headers={"Content-Type": "application/json"}).text == '{"a":1}'
    assert admin.get("addon/service.ashx?package=demo.math;x&method=add").text == "error# [ service ] invalid package or method name"
    assert admin.get("addon/service.ashx?package=none&method=add").text == "error# [ service ] no service package none"


def test_service_needs_a_session(client):
    assert client.get("addon/service.ashx?package=demo.math&method=add").text == "error# [ service ] invalid session or invalid token"


def test_restful_token_and_methods(client):
    answer = client.get("addon/restful.ashx?package=demo.orders&caller=partner&secret=s3cret").text
    token = re.fullmatch(r'\{ code : 1, message : "", data : "([\w-]+)" \}', answer).group(1)
    url = "addon/restful.ashx?package=demo.orders&token=" + token
    json = {"Content-Type": "application/json"}
    assert client.post(url, data='{"id":"7","item":"tea"}', headers=json).text == '{"code":1,"data":"7"}'
    assert client.get(url + "&params=7").text == '{"id":"7","item":"tea"}'
    assert client.put(url + "&params=7", data='{"id":"7","item":"milk"}', headers=json).text == '{"code":1}'
    assert client.get(url + "&params=7").text == '{"id":"7","item":"milk"}'
    assert client.delete(url + "&params=7").text == '{"code":1}'
    assert client.get(url + "&params=7").text == '{"code":0,"message":"no order 7"}'
    assert client.put(url + "&params=8", data='{"id":"8"}', headers=json).text == '{"code":0,"message":"no order 8"}'


def test_restful_refusals(client):
    assert client.get("addon/restful.ashx?package=demo.orders&token=bad").text == '{ code : 0, message : "invalid token" }'
    assert client.get("addon/restful.ashx?package=demo.orders&caller=partner&secret=x").text == '{ code : 0, message : "invalid token" }'
    assert client.post("addon/restful.ashx?package=demo.orders", data="a").text == '{ code : 0, message : "content type of application/json required" }'
    assert client.post("addon/restful.ashx?package=demo.orders", headers={"Content-Type": "application/json"}).text == '{ code : 0, message : "not allowed of empty data" }'
    assert client.delete("addon/restful.ashx?package=demo.orders").text == '{ code : 0, message : "resource not specified" }'


def test_open_api_script(client):
    assert client.post("addon/oapi.ashx?y=2", data="x=1").text == "form x=1 query y=2"
    assert client.get("addon/oapi.ashx?net.ssid=1&z=3").text == "form  query net.ssid=1&z=3"
    query("update settingX set valueMemo='return 0;' where name='scriptX.oapi.oapi'")
    assert client.get("addon/oapi.ashx?net.ssid=1&z=4").text == "form  query net.ssid=1&z=4"


class Echo(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def reply(self, text):
        self.send_response(200)
        self.end_headers()
        self.wfile.write(text.encode())

    def do_GET(self):
        self.reply("GET " + self.path)

    def do_POST(self):
        self.reply("POST " + self.path + " " + self.rfile.read(int(self.headers["Content-Length"])).decode())


def test_web_service_relays_to_listed_hosts(admin):
    server = HTTPServer(("127.0.0.1", 18080), Echo)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    try:
        assert admin.get("addon/webService.aspx?urlRequest=http%3A%2F%2Flocalhost%3A18080%2Fapi%3Fa%3D1").text == "GET /api?a=1&client.host=127.0.0.1"
        assert admin.post("addon/webService.aspx?urlRequest=http%3A%2F%2Flocalhost%3A18080%2Fapi", data={"q": "tea"}).text == "POST /api/?client.host=127.0.0.1 q=tea"
    finally:
        server.shutdown()
    assert admin.get("addon/webService.aspx?urlRequest=http%3A%2F%2Fexample.org%2F").text == "error# no right for system.webService on example.org"


def test_sap_connector_refusals(client):
    assert client.get("addon/sapConnector.ashx?function=Z&table=T").text == "error# [SAP Connector] invalid session"
    client.login()
    saved = query("select valueMemo from settingX where name='sap.connector.parameters'")[0][0]
    query("update settingX set valueMemo='name=DEV' where name='sap.connector.parameters'")
    assert client.get("addon/sapConnector.ashx?function=Z&table=T").text == "error# [SAP Connector] invalid sap.connector.parameters"
    query("update settingX set valueMemo=? where name='sap.connector.parameters'", saved)


def test_sap_connector_keeps_and_draws_table_rows(admin):
    url = "addon/sapConnector.ashx?function=Z_ORDERS&table=ITEMS"
    assert admin.get(url).text == "<table border=0 cellSpacing=0></table>"
    body = '{"HEADER":{"CUSTOMER":"7"},"ITEMS":[{"CUSTOMER":"7","MATERIAL":"TEA","QTY":"2"},{"CUSTOMER":"8","MATERIAL":"MILK","QTY":"1"}]}'
    json = {"Content-Type": "application/json"}
    assert admin.post(url, data=body, headers=json).text == '[ { "CUSTOMER" : "7", "MATERIAL" : "TEA", "QTY" : "2" }, { "CUSTOMER" : "8", "MATERIAL" : "MILK", "QTY" : "1" } ]'
    assert admin.get(url + "&CUSTOMER=7&templateResult=html").text.endswith("<td>7</td><td>TEA</td><td>2</td></tr></table>")
    assert admin.get(url + "&templateResult=array:1,2").text == '[ [ "TEA", "2" ], [ "MILK", "1" ] ]'
    assert admin.get(url + "&templateResult=json:1").text == '[ { "MATERIAL" : "TEA" }, { "MATERIAL" : "MILK" } ]'
    assert admin.post(url, data='{"ITEMS":[{"CUSTOMER":"9","MATERIAL":"SALT & PEPPER","QTY":"1\\\\2"}]}', headers=json).json()[-1] == {"CUSTOMER": "9", "MATERIAL": "SALT & PEPPER", "QTY": "1\\2"}
    assert admin.get(url + "&CUSTOMER=9").text.endswith("<td>9</td><td>SALT &amp; PEPPER</td><td>1\\2</td></tr></table>")
    assert admin.get("addon/sapConnector.ashx?function=Z_OTHER&table=ITEMS").text == "error# [SAP Connector] no right for system.sapConnector on Z_OTHER"
    assert admin.get("addon/sapConnector.ashx?function=Z_ORDERS").text == "error# [SAP Connector] invalid request"
    assert admin.post(url, data="not json", headers=json).text.startswith("error# [SAP Connector] ")
    assert admin.post(url, data=body).text == "error# [SAP Connector] invalid type of application/json posted"


def test_wechat_push(admin):
    server = wechat.start(0, "app1", "sec1")
    address = "http://127.0.0.1:%d" % server.server_address[1]
    try:
        assert admin.get("addon/weChat.aspx?sid=50").text == "error# error# invalid record"
        query("insert into taskX(sid, subject, thumbnails, author, viewPortal, subSubject) values (50, 'Launch', ?, 'Admin', '<p>Launch day</p>', 'Digest'), (51, 'Plain', null, null, null, null)",
              '<img src="../view/file.aspx?file=thumb.jpg">')
        assert admin.get("addon/weChat.aspx?sid=51").text == "error# no thumbnails"
        assert admin.get("addon/weChat.aspx?sid=50").text == "error# invalid setting on weChat.service"
        for name, value in (("appId", "app1"), ("secret", "sec1"), ("domain", "http://news.test"), ("api", address), ("fileApi", address)):
            query("update settingX set valueMemo=? where name=?", value, "weChat.service." + name)
        with open(os.path.join(FILES, "thumb.jpg"), "wb") as f:
            f.write(b"JPEG")
        assert admin.get("addon/weChat.aspx?sid=50&group=3").text == ""
        assert list(server.thumbs.values())[0].endswith(b"JPEG\r\n" + b"--" + list(server.thumbs.values())[0].split(b"\r\n")[0][2:] + b"--\r\n")
        article = list(server.news.values())[0]["articles"][0]
        assert (article["title"], article["author"], article["content"], article["content_source_url"], article["digest"]) == ("Launch", "Admin", "<p>Launch day</p>", "http://news.test/item50.htm", "Digest")
        assert server.sent[0]["filter"] == {"group_id": "3"} and server.sent[0]["mpnews"]["media_id"] in server.news
        query("update settingX set valueMemo='wrong' where name='weChat.service.secret'")
        assert admin.get("addon/weChat.aspx?sid=50").text == 'error# {"errcode":40013,"errmsg":"invalid appid"}'
    finally:
        server.shutdown()
