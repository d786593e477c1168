# Workflow: start, the step screens, stop, batch, print of a step and the flow designer helpers.
import re
from conftest import Client, query


def start(client, url):
    answer = client.get(url, allow_redirects=False)
    assert answer.status_code == 302, answer.text
    page, context = re.search(r"/(?:view|mvc)/(\w+)(?:\.aspx)?\?context=(\d+)", answer.headers["Location"]).groups()
    return page, context


def task(subject):
    return query("select sid, procX, procXSource, responsor, responsorSource, participantsSource, messageX, flowX from taskX where subject=?", subject)[0]


def test_expense_claim_runs_every_task_flow_screen(admin):
    page, cx = start(admin, "view/workflow.aspx?sid=1&name=Claim&subject=Trip")
    assert page == "formTaskflow"
    form = admin.get(f"view/formTaskflow.aspx?context={cx}").text
    assert '<input id="subject" value="Trip">' in form and 'workflowActionsShow("okCancel")' in form and 'var claim="Trip";' in form
    assert admin.get(f"view/formTaskflow.aspx?context={cx}&action=1", params={"viewState": "subject=Paris&priority=2"}).text == f"formTaskflowCondition.aspx?context={cx}&name="
    condition = admin.get(f"view/formTaskflowCondition.aspx?context={cx}").text
    assert "check(){if(2>3) return 0" in condition
    assert admin.get(f"view/formTaskflowCondition.aspx?context={cx}&action=1").text.startswith("formToSelectResponsor.aspx")
    select = admin.get(f"view/formToSelectResponsor.aspx?context={cx}").text
    assert '<input type=checkbox id=1 name="Administrator">' in select and '<input type=checkbox id=2 name="Guest">' in select
    view_state = "1,<!---seperator-->Administrator,<!---seperator-->2,<!---seperator-->Guest,<!---seperator-->please approve"
    assert admin.get(f"view/formToSelectResponsor.aspx?context={cx}&action=1", params={"viewState": view_state}).text.startswith("formNotify.aspx")
    assert "Sending the claim Paris" in admin.get(f"view/formNotify.aspx?context={cx}").text
    assert admin.get(f"view/formNotify.aspx?context={cx}&action=1").text.startswith("workflowStop.aspx")
    assert '<div class="inform">claim submitted</div><input type="button" value="OK" onclick="windowClose(-1,true)">' in admin.get(f"view/workflowStop.aspx?context={cx}").text
    assert task("Paris")[1:7] == (4, "Done", "1,", "Administrator,", "Guest,", "[<b>Approver</b>] please approve")
    assert "invalid context" in admin.get(f"view/workflowStop.aspx?context={cx}").text


def test_mvc_screens_run_the_same_claim(admin):
    page, cx = start(admin, "mvc/workflow?sid=1&subject=Mvc")
    assert page == "formTaskflow"
    assert admin.get(f"mvc/formTaskflow?context={cx}&action=1", params={"viewState": "priority=1"}).text == f"formTaskflowCondition?context={cx}&name="
    assert "check(){if(1>3) return 0" in admin.get(f"mvc/formTaskflowCondition?context={cx}").text
    assert admin.get(f"mvc/formTaskflowCondition?context={cx}&action=1").text.startswith("formToSelectResponsor?")
    assert 'name="Administrator"' in admin.get(f"mvc/formToSelectResponsor?context={cx}").text
    view_state = "1,<!---seperator-->Administrator,<!---seperator--><!---seperator--><!---seperator-->ok"
    assert admin.get(f"mvc/formToSelectResponsor?context={cx}&action=1", params={"viewState": view_state}).text.startswith("formNotify?")
    assert admin.get(f"mvc/formNotify?context={cx}&action=1").text.startswith("workflowStop?")
    assert "claim submitted" in admin.get(f"mvc/workflowStop?context={cx}").text
    assert task("Mvc")[3:5] == ("1,", "Administrator,")
    sid = query("insert into taskX(flowSid, procX, statusX) values (1, 2, 1) returning sid")[0][0]
    for prefix, suffix in (("view/", ".aspx"), ("mvc/", "")):
        page, cx = start(admin, f"{prefix}workflow{suffix}?sid=1&subject=C:\\new")
        admin.get(f"{prefix}formTaskflow{suffix}?context={cx}&action=1", params={"viewState": "priority=1"})
        admin.get(f"{prefix}formTaskflowCondition{suffix}?context={cx}&action=1")
        assert 'taskXsubject_formToselectResponsor="C:\\\\new"' in admin.get(f"{prefix}formToSelectResponsor{suffix}?context={cx}").text
        page, cx = start(admin, f"{prefix}workflowTask{suffix}?taskSid={sid}")
        assert 'taskXsubject_formToselectResponsor=""' in admin.get(f"{prefix}formToSelectResponsor{suffix}?context={cx}").text


def test_leave_request_goes_back_and_is_cancelled(admin):
    query("update workflowX set stepsX=replace(stepsX, 'Send,Withdraw', 'Send \\\"now\\\",Withdraw') where sid=2")
    for prefix, suffix in (("view/", ".aspx"), ("mvc/", "")):
        page, cx = start(admin, f"{prefix}workflow{suffix}?sid=2&subject=Leave{suffix}")
        assert page == "workflowForm"
        form = admin.get(f"{prefix}workflowForm{suffix}?context={cx}").text
        assert "Ask for leave" in form and f'<input id="subject" value="Leave{suffix}">' in form and 'workflowActionsShow("okCancel","Send \\"now\\",Withdraw")' in form
        assert admin.post(f"{prefix}workflowForm{suffix}?context={cx}&action=1", data={"viewState": f"subject=May{suffix}"}).text.startswith("workflowForm1")
        assert f'<div id="review">Review May{suffix}</div>' in admin.get(f"{prefix}workflowForm1{suffix}?context={cx}").text
        assert admin.get(f"{prefix}workflowForm1{suffix}?context={cx}&action=1").text.startswith("formToSelectOldProc")
        assert "aHistory = [['0','Request','1','Administrator',''],['1','Review','1','Administrator','']]" in admin.get(f"{prefix}formToSelectOldProc{suffix}?context={cx}").text
        back = "0<!---seperator-->Request<!---seperator-->1,<!---seperator-->Administrator,<!---seperator-->redo"
        assert admin.get(f"{prefix}formToSelectOldProc{suffix}?context={cx}&action=1", params={"viewState": back}).text.startswith("workflowForm")
        assert task(f"May{suffix}")[1:7] == (0, "Request", "1,", "Administrator,", None, "[<b>Send back Request</b>] redo")
        assert admin.get(f"{prefix}workflowForm{suffix}?context={cx}&action=-1").text.startswith("workflowStopForm")
        summary = admin.get(f"{prefix}workflowStopForm{suffix}?context={cx}").text
        assert f'<div id="summary">Leave May{suffix}</div>' in summary and "workflowActionsShow('ok')" in summary
        assert task(f"May{suffix}")[1] == 0
    query("update workflowX set stepsX=replace(stepsX, 'Send \\\"now\\\",Withdraw', 'Send,Withdraw') where sid=2")


def test_open_task_again(admin):
    page, cx = start(admin, "view/workflow.aspx?sid=2&subject=Again")
    admin.post(f"view/workflowForm.aspx?context={cx}&action=1", data={"viewState": "subject=Again"})
    sid = task("Again")[0]
    for url in (f"view/workflowTask.aspx?taskSid={sid}", f"mvc/workflowTask?taskSid={sid}"):
        page, cx = start(admin, url)
        assert page == "workflowForm1" and "Review Again" in admin.get(f"view/workflowForm1.aspx?context={cx}").text
    assert "error# invalid task 999" in admin.get("view/workflowTask.aspx?taskSid=999").text


def test_start_needs_the_right_and_a_workflow(site, admin):
    assert "error# invalid workflow 99" in admin.get("view/workflow.aspx?sid=99").text
    guest = Client(site).login("guest", "guest123")
    for url in ("view/workflow.aspx?sid=1", "mvc/workflow?sid=1"):
        assert "error# no right" in guest.get(url).text


def test_counter_sign_asks_for_comments_until_all_signed(site, admin):
    page, cx = start(admin, "view/workflow.aspx?sid=5&subject=Sign&responsor=1,2,&responsorSource=Administrator,Guest,")
    assert page == "formTaskflowCondition"
    assert "textarea id=dbf.messageX" in admin.get(f"view/formTaskflowCondition.aspx?context={cx}").text
    assert admin.get(f"view/formTaskflowCondition.aspx?context={cx}&action=1", params={"viewState": "agreed"}).text.startswith("workflowStop.aspx")
    sid, proc, source, *_, message, flow = task("Sign")
    assert (proc, source, message) == (0, "Countersign", "agreed")
    assert query("select ownerX, contentX from messageX where modelloSid=?", sid) == [(1, "[<b>Countersign</b>] agreed")]
    assert "operation finished" in admin.get(f"view/workflowStop.aspx?context={cx}").text
    guest = Client(site).login("guest", "guest123")
    for prefix, suffix in (("view/", ".aspx"), ("mvc/", "")):
        page, cx = start(guest, f"{prefix}workflowTask{suffix}?taskSid={sid}")
        assert page == "formTaskflowCondition"
        assert "textarea" not in guest.get(f"{prefix}formTaskflowCondition{suffix}?context={cx}").text
    assert guest.get(f"mvc/formTaskflowCondition?context={cx}&action=1").text.startswith("workflowStop?")
    assert task("Sign")[1:3] == (1, "Done")


def test_save_draft_stays_on_the_step(admin):
    page, cx = start(admin, "view/workflow.aspx?sid=1&subject=Draft")
    assert admin.get(f"view/formTaskflow.aspx?context={cx}&action=150", params={"viewState": "priority=7"}).text.startswith(f"formTaskflow.aspx?context={cx}")
    assert task("Draft")[1:3] == (0, "Apply") and query("select priority from taskX where subject='Draft'") == [(7,)]
    assert admin.get(f"view/formTaskflow.aspx?context={cx}&action=1").text.startswith("formTaskflowCondition.aspx")
    assert task("Draft")[1] == 1


def test_two_workflows_started_at_once_are_both_saved(site, admin):
    guest = Client(site).login("guest", "guest123")
    query("insert into rightX values ('workflowX', 3, 2, 1)")
    contexts = [(who, start(who, f"view/workflow.aspx?sid=3&subject=At once {n}")[1]) for n, who in enumerate((admin, guest))]
    for who, cx in contexts:
        assert who.get(f"view/workflowForm.aspx?context={cx}&action=1", params={"viewState": ""}).text.startswith("workflowStop.aspx")
    assert len({task(f"At once {n}")[0] for n in (0, 1)}) == 2


def test_workflow_form_step_reads_alike_on_every_page(admin):
    pages = []
    for prefix, suffix in (("view/", ".aspx"), ("mvc/", "")):
        page, cx = start(admin, f"{prefix}workflow{suffix}?sid=2&subject=Same")
        pages.append(admin.get(f"{prefix}workflowForm{suffix}?context={cx}").text)
        pages.append(admin.get(f"{prefix}workflowBatch{suffix}?sid=2&subject=Same").text)
    for page in pages:
        assert '<script>var leave="Same";</script><script language=javaScript>workflowActionsShow("okCancel","Send,Withdraw");formOnLoad();</script>' in page
    claim = admin.get("mvc/workflowBatch?sid=1&subject=Batch claim").text
    assert 'workflowActionsShow("okCancel");workflowActionShow(translate[\'saveDraft\'],150,1,1);workflowActionShow(translate[\'printForm\'],5,1,1);' in claim


def test_condition_rules_check_level_and_role(site):
    guest = Client(site).login("guest", "guest123")
    query("insert into rightX values ('workflowX', 1, 2, 1)")
    page, cx = start(guest, "view/workflow.aspx?sid=1&subject=Guest claim")
    guest.get(f"view/formTaskflow.aspx?context={cx}&action=1", params={"viewState": "priority=9"})
    assert "check(){return 0;\nreturn 0;\nif(9>3) return 0" in guest.get(f"view/formTaskflowCondition.aspx?context={cx}").text


def test_stop_flag_and_workflow_init(admin):
    page, cx = start(admin, "view/workflow.aspx?sid=3&subject=Flag")
    assert admin.get(f"view/workflowStop.aspx?context={cx}&flag=1").text == ""
    assert "invalid context" in admin.get(f"view/workflowForm.aspx?context={cx}").text
    page, cx = start(admin, "view/workflow.aspx?sid=3&subject=Init")
    admin.get("default.aspx?workflowInit=1")
    assert "invalid context" in admin.get(f"view/workflowForm.aspx?context={cx}").text


def test_form_batch(admin):
    page, cx = start(admin, "view/workflow.aspx?sid=4")
    page = admin.get(f"view/workflowFormBatch.aspx?context={cx}").text
    assert "Fill in every row" in page and "<form action='workflow.aspx?sid=3' method='post'>" in page and "workflowActionsShow('ok')" in page


def test_workflow_batch_without_session(client):
    for url in ("view/workflowBatch.aspx", "mvc/workflowBatch"):
        assert client.get(url, params={"sid": 3, "action": 1, "viewState": f"subject=Batch {url}"}).text == ""
        assert task(f"Batch {url}")[1:3] == (1, "Done")
        assert '<input id="subject">' in client.get(url + "?sid=3").text
        assert client.get(url + "?sid=1").text == "error# no right for system.workflowBatch"


def test_print_of_a_running_step(admin):
    page, cx = start(admin, "view/workflow.aspx?sid=1&subject=Printed")
    for url in (f"view/print.aspx?context={cx}", f"mvc/print?context={cx}"):
        assert '<input id="subject" value="Printed">' in admin.get(url).text


def test_flow_designer_helpers(admin):
    page, cx = start(admin, "view/workflow.aspx?sid=1&subject=Flow")
    assert admin.get(f"flow/load.aspx?context={cx}").text.startswith('<input id="subject" value="Flow">')
    assert admin.get("flow/loadX.ashx?sid=1").text == admin.get("flow/load.aspx?sid=1").text == '<flow><step id="apply"/><step id="check"/></flow>'
    assert admin.get("flow/loadX.ashx?flowX=12").text == '<flow><step id="apply"/><step id="check"/></flow>'
    assert admin.get("flow/load.aspx?flowX=x").text == "error# invalid request"
    assert admin.post(f"flow/save.aspx?context={cx}", data='<flow><step id="a"/></flow>').text == ""
    assert task("Flow")[7] == '<flow><step id="a" /></flow>'
    assert admin.post(f"flow/saveX.ashx?context={cx}", data="%3Cflow%2F%3E").text == ""
    assert task("Flow")[7] == "<flow/>"
    assert admin.post("flow/save.aspx?context=9999", data="<x/>").text == "error# invalid context 9999"
    admin.get(f"view/formTaskflow.aspx?context={cx}&action=1")
    options = re.findall(r'<option value="([^"]+)">', admin.get(f"flow/condition.aspx?context={cx}").text)
    assert options == ["priority", "subject", "user.level"] * 3
    assert '<input type=checkbox id="priority">priority</br><input type=checkbox id="subject">subject</br>' in admin.get(f"flow/fieldRight.aspx?context={cx}").text
    for url in ("flow/flowRight.aspx", "flow/eventHandle1.aspx"):
        assert admin.get(url).status_code == 200


def test_task_flow_check_writes_one_message_a_person(admin):
    page, cx = start(admin, "view/workflow.aspx?sid=1&subject=Checked")
    admin.get(f"view/formTaskflow.aspx?context={cx}&action=1")
    admin.get(f"view/formTaskflowCondition.aspx?context={cx}&action=1")
    admin.get(f"view/formToSelectResponsor.aspx?context={cx}&action=1", params={"viewState": "1,<!---seperator-->Administrator,<!---seperator-->2,<!---seperator-->Guest,<!---seperator-->go"})
    sid = task("Checked")[0]
    admin.get("mvc/invoke")
    assert query("select ownerX, receiverSource, subSubject, statusX from messageX where modelloSid=? order by ownerX", sid) == [(1, "Administrator", "Notify", 1), (2, "Guest", "Notify", 1)]
    assert query("select valueMemo from settingX where name='taskflow.validate.lastTime'")[0][0] == query("select max(updatedTime) from taskX")[0][0]
    history = admin.get(f"flow/loadX.ashx?flowXWithObject=12,{sid}").text
    assert history.endswith('<Form history="begin0,,,3," status="1" proc="3" /></flow>')
    query("update taskX set statusX=0, updatedTime='2999-01-01 00:00:00' where sid=?", sid)
    admin.get("mvc/invoke")
    assert query("select statusX from messageX where modelloSid=?", sid) == [(-1,), (-1,)]
    query("insert into messageX(modello, modelloSid, subSubject, ownerX, statusX, contentX) values ('taskX', ?, 'Apply', 1, 1, 'kept')", sid)
    query("update taskX set statusX=1, responsor='2,12,', participants='', responsorSource='Guest,Twelve,', updatedTime='2999-02-01 00:00:00' where sid=?", sid)
    admin.get("mvc/invoke")
    assert query("select ownerX, receiverSource, sender from messageX where modelloSid=? and statusX=1", sid) == [(12, "Twelve", 1)]
    assert query("select statusX, contentX from messageX where modelloSid=? and subSubject='Apply'", sid) == [(0, "kept")]


def test_stop_screens_error_and_plain_close(admin):
    page, cx = start(admin, "view/workflow.aspx?sid=7")
    assert page == "workflowStop" and '<div class="error">error# this workflow is retired</div>' in admin.get(f"view/workflowStop.aspx?context={cx}").text
    page, cx = start(admin, "mvc/workflow?sid=6")
    assert admin.get(f"mvc/workflowForm?context={cx}&action=-1").text.startswith("workflowStop?")
    assert "windowClose(-1,false);</script>" in admin.get(f"view/workflowStop.aspx?context={cx}").text
    page, cx = start(admin, "view/workflow.aspx?sid=6")
    admin.get(f"view/workflowForm.aspx?context={cx}&action=1")
    assert '<div class="inform">operation finished</div>' in admin.get(f"mvc/workflowStop?context={cx}").text
