# Instant messages and notifications.
from conftest import Client, query


def test_two_users_message_each_other(site, admin):
    guest = Client(site).login("guest", "guest123")
    group = admin.get("view/imX.ashx?key=getGroupByUser&userX=2&userXSource=Guest").text
    assert group.isdigit() and admin.get("view/imX.ashx?key=getGroupByUser&userX=2&userXSource=Guest").text == group
    admin.post(f"view/imX.ashx?key=sendMessage&groupSid={group}", data={"contentX": "Hello Guest", "shortMessage": "Hello"})
    assert query("select notifyX from imXgroup where psid=? and userX=2", group) == [(1,)]
    message = query("select sid from imXmessage where groupSid=?", group)[0][0]
    url = f"view/imX.ashx?key=getMessage&groupActive={group}&groupExcluded=all"
    assert guest.get(url).text == f'{group}"1"0"{message}"Hello Guest'
    assert query("select notifyX from imXgroup where psid=? and userX=2", group) == [(0,)]
    assert guest.get(url).text == f'{group}"1"0"'
    assert guest.get(url + "&first=1").text == f'{group}"1"0"{message}"Hello Guest'
    admin.post(f"view/imX.ashx?key=sendMessage&groupSid={group}", data={"contentX": "Second", "shortMessage": "S"})
    assert guest.get(f"view/imX.ashx?key=getMessage&groupActive=0&groupExcluded=9,").text == f'{group}"1"1"::"::'
    assert guest.get(f"view/imX.ashx?key=getMessage&groupActive={group}&groupExcluded=9,").text == f'{group}"1"0"{message + 1}"Second::"::'
    assert admin.get(url).text == f'{group}"2"0"'


def test_message_history_pages(admin):
    group = admin.get("view/imX.ashx?key=getGroupByUser&userX=1&userXSource=Administrator").text
    for i in range(12):
        admin.post(f"view/imX.ashx?key=sendMessage&groupSid={group}", data={"contentX": f"m{i:02d};", "shortMessage": "m"})
    sids = [s for (s,) in query("select sid from imXmessage where groupSid=? order by sid", group)]
    url = f"view/imX.ashx?key=getMessageHistory&groupActive={group}"
    assert admin.get(url + "&firstMessageSid=-1&countOnPage=0").text == f'{sids[2]}::"::' + "".join(f"m{i:02d};" for i in range(2, 12))
    assert admin.get(url + f"&firstMessageSid={sids[2]}").text == '0::"::m00;m01;'
    assert admin.get(url + "&firstMessageSid=-1&countOnPage=3").text == '0::"::' + "".join(f"m{i:02d};" for i in range(0, 9))
    page = admin.get(f"view/imHistory.aspx?sid={group}&name=R%26D&page=2").text
    assert "<title>R&amp;D</title>" in page and "<div class=tagCaption>R&amp;D</div>" in page and "m10;" in page and "m09;" not in page and "cataloguePages2(2,1)" in page
    assert "<p class=imXmessage><b>Administrator</b> " in admin.get(f"view/imHistory.aspx?sid={group}&name=Chat").text
    guest = Client(admin.base).login("guest", "guest123")
    assert guest.get(url + "&firstMessageSid=-1&countOnPage=0").text == "error# no right"
    assert guest.post("view/imX.ashx?key=setGroup", data={"groupSid": "-" + group}).text == "error# no right"
    assert query("select distinct statusX from imXgroup where sid=? or psid=?", group, group) == [(1,)]


def test_history_needs_a_session(client):
    assert client.get("view/imHistory.aspx?sid=1").text == '<div class="error">error# invalid session</div>'


def test_groups_are_made_renamed_and_closed(admin):
    group = admin.post("view/imX.ashx?key=setGroup", data={"groupSid": "0", "name": "Team", "desc": "All", "member": "1,2,", "memberSource": "Administrator,Guest,"}).text
    assert query("select userX, name, memberX from imXgroup where psid=? order by userX", group) == [(1, "Team", "1,2,"), (2, "Team", "1,2,")]
    admin.post("view/imX.ashx?key=setGroup", data={"groupSid": group, "name": "Core", "desc": "Few", "member": "1,", "memberSource": "Administrator,"})
    assert query("select userX, name from imXgroup where psid=?", group) == [(1, "Core")]
    assert query("select name, description from imXgroup where sid=?", group) == [("Core", "Few")]
    admin.post("view/imX.ashx?key=setGroup", data={"groupSid": "-" + group})
    assert query("select distinct statusX from imXgroup where sid=? or psid=?", group, group) == [(0,)]


def test_initialize_draws_the_client(admin):
    page = admin.get("view/imX.ashx?key=initialize&name=IM%26Co").text
    assert '<div id="imX">Instant messages</div>' in page and "<title>IM&amp;Co</title>" in page


def test_notifications(site, admin):
    guest = Client(site).login("guest", "guest123")
    admin.get("view/command.aspx?cluster.sessions.notifyX&uidList=2,&message=hi&count=3")
    assert guest.get("view/command.aspx?notify.count&uid=2").text == "3"
    assert guest.get("view/command.aspx?notify.todo&uid=2").text == "3"
    assert admin.get("view/command.aspx?notify.count&uid=2").text == "error# no right"
    assert admin.get("view/command.aspx?notify.reset&uid=2").text == "error# no right"
    assert guest.get("view/imX.ashx?key=getMessage&groupActive=0&groupExcluded=9,").text.startswith('-10000"0"3"::"::')
    guest.get("view/command.aspx?notify.reset&uid=2")
    assert guest.get("view/command.aspx?notify.count&uid=2").text == "0"
