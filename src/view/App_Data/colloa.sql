-- The site's data: the tables the pages and the engine name, and the rows they start with.
create table settingX (sid integer primary key, name text unique, valueMemo text);
create table userX (sid integer primary key, name text, nameLogin text unique, password text, roleX text, jobLevel integer, statusX integer);
create table rightX (objectType text, objectSid integer, userX integer, rightX integer);
create table catalogueX (sid integer primary key, psid integer default 0, name text, stype integer default 0, viewStandard text, viewPhone text, viewFinder text, sourceX text, itemX text, pageRows integer);
create table postX (sid integer primary key, psid integer default 0, modello text default 'postX', subject text, contentX text, long0 integer, createdTime text);
create table workflowX (sid integer primary key, name text, flowX text, stepsX text);
create table taskX (sid integer primary key, psid integer default 0, stype integer default 0, modello text default 'taskX', flowSid integer, procX integer, procXSource text, subject text, subSubject text, contentX text, priority integer default 0, statusX integer default 1, sender integer, senderSource text, responsor text, responsorSource text, participants text, participantsSource text, messageX text, flowX text, thumbnails text, author text, viewPortal text, createdTime text, updatedTime text, alertTime text);
create table messageX (sid integer primary key, psid integer default 0, stype integer default 0, modello text, modelloSid integer, flowSid integer, flowProcX text, subject text, subSubject text, contentX text, priority integer, statusX integer, sender integer, senderSource text, ownerX integer, receiverSource text, createdTime text, alertTime text, firstAccessTime text);
create table imXgroup (sid integer primary key, psid integer, stype integer, name text, description text, userX integer, userXSource text, memberX text, memberXSource text, messageX text, notifyX integer default 0, statusX integer, createdTime text, updatedTime text);
create table imXmessage (sid integer primary key, groupSid integer, senderX integer, senderXSource text, contentX text, statusX integer default 1, createdTime text);

insert into settingX(name, valueMemo) values
 ('system.encode.key', ''),
 ('system.ui.expires', '0'),
 ('system.ui.default', '<!DOCTYPE html><html><head><meta charset="utf-8"><title>Portal</title></head><body><div id="portal">Welcome [!user]</div><a href="[!view]catalogue.aspx?sid=100&name=News">News</a> <a href="[!view]../mvc/catalogue1?sid=100">News (mvc)</a> <a href="[!view]command.aspx?system.logout">Sign out</a></body></html>'),
 ('system.ip.trust', '127.0.0.*'),
 ('system.ui.sso', ''),
 ('system.workflowBatch.rightX', ',3,'),
 ('system.cataloguePortal.rightX', ','),
 ('system.webService.rightX', ',localhost:18080,'),
 ('system.files.extensionPrevented', '.exe,.bat,.cmd,.com,.js,.vbs,.aspx,.ashx,.asp,.config,'),
 ('system.files.path', ''),
 ('taskflow.validate.lastTime', '2000-01-01 00:00:00'),
 ('flow.expense', '<flow><step id="apply"/><step id="check"/></flow>'),
 ('service.demo.math', 'var demo_math = { add: function (p) { var n = String(p).split(","); return Number(n[0]) + Number(n[1]); }, echo: function (o) { return o; } };'),
 ('service.demo.orders', 'var demo_orders = { items: {},
  GET: function (id) { return id ? (this.items[id] || { code: 0, message: "no order " + id }) : this.items; },
  POST: function (id, body) { this.items[body.id] = body; return { code: 1, data: body.id }; },
  PUT: function (id, body) { if (!this.items[id]) return { code: 0, message: "no order " + id }; this.items[id] = body; return { code: 1 }; },
  DELETE: function (id) { var found = !!this.items[id]; delete this.items[id]; return found ? { code: 1 } : { code: 0, message: "no order " + id }; } };'),
 ('api.restful.token', 'caller=partner&secret=s3cret'),
 ('scriptX.oapi.oapi', 'return "form " + variable("active.form") + " query " + request;'),
 ('sap.connector.parameters', 'name=DEV&host=localhost&client=100&user=demo&password=demo&systemNumber=00&language=EN'),
 ('weChat.service.appId', ''),
 ('weChat.service.secret', ''),
 ('weChat.service.domain', ''),
 ('weChat.service.api', ''),
 ('weChat.service.fileApi', ''),
 ('system.sapConnector.rightX', ',Z_ORDERS,');

insert into userX(sid, name, nameLogin, password, roleX, jobLevel, statusX) values
 (1, 'Administrator', 'admin', 'admin123', 'admin,manager', 9, 1),
 (2, 'Guest', 'guest', 'guest123', 'staff', 1, 1);

-- The administrator reads every catalogue and starts every workflow; the guest has no rights.
insert into rightX(objectType, objectSid, userX, rightX) values ('catalogueX', 0, 1, 9), ('workflowX', 0, 1, 9);

insert into catalogueX(sid, psid, name, stype, viewStandard, sourceX, itemX, pageRows) values
 (1, 0, 'system.ui.head', 0, '<!DOCTYPE html><html><head><meta charset="utf-8"><title>[!name]</title><script src="../common/view.js"></script></head><body><h1>[!name]</h1>', '', '', 0),
 (2, 0, 'system.ui.foot', 0, '</body></html>', '', '', 0),
 (3, 0, 'system.form.head', 0, '<!DOCTYPE html><html><head><meta charset="utf-8"><title>[!name]</title><script src="../common/view.js"></script><style>i.fa{display:inline-block;width:1em;height:1em;border:1px solid gray;cursor:pointer}</style></head><body class="form"><h2>[!name]</h2>', '', '', 0),
 (4, 0, 'system.form.foot', 0, '</body></html>', '', '', 0),
 (5, 0, 'system.ui.login', 0, '<form id="login" method="post" action="../view/command.aspx?system.login" onsubmit="var m=ajax(this.action, ''nameLogin=''+encodeURIComponent(this.nameLogin.value)+''&password=''+encodeURIComponent(this.password.value)); if (m.length==0) location.reload(); else document.getElementById(''loginMessage'').textContent=m; return false;">Name <input name="nameLogin"> Password <input type="password" name="password"> <input type="submit" value="Sign in"> <span id="loginMessage"></span></form>', '', '', 0),
 (6, 0, 'system.ui.error', 0, '<div class="error">error# [!error]</div>', '', '', 0),
 (7, 0, 'system.ui.inform', 0, '<div class="inform">[!inform]</div><input type="button" value="OK" onclick="windowClose()">', '', '', 0),
 (8, 0, 'system.ui.informWithScript', 0, '<div class="inform">[!inform]</div><script>if (window.opener) window.close();</script>', '', '', 0),
 (9, 0, 'system.catalogue.head', 0, '<div class="catalogue">', '', '', 0),
 (10, 0, 'system.catalogue.foot', 0, '</div>', '', '', 0),
 (11, 0, 'form.fieldSource.userX', 0, '<ul class="users"><!--row--><li id="[!sid]">[!name]</li><!--/row--></ul>', 'select sid, name from userX where statusX>0 order by sid', '', 0),
 (12, 0, 'taskflow.selectUsers', 0, '<ul class="users"><!--row--><li id="[!sid]">[!name]</li><!--/row--></ul>', 'select sid, name from userX where statusX>0 order by sid', '', 0),
 (13, 0, 'taskflow.process', 0, '<div class="process">[!objects]</div>', '', '', 0),
 (14, 0, 'form.fieldScalar', 0, '<!--row-->[!0]<!--/row-->', '[!parameters]', '', 1),
 (15, 0, 'form.fieldSource.list', 0, '<ul class="list"><!--row--><li value="[!0]">[!1]</li><!--/row--></ul>', '[!parameters]', '', 0),
 (16, 0, 'form.fieldSource.tree', 0, '<ul class="tree"><!--row--><li value="[!0]" psid="[!2]">[!1]</li><!--/row--></ul>', '[!parameters]', '', 0),
 (17, 0, 'system.ui.invalidSession', 0, '<div class="error">error# invalid session</div>', '', '', 0),
 (22, 0, 'form.fieldSource.userX0', 0, '<ul class="users"><!--row--><li id="[!sid]">[!name]</li><!--/row--></ul>', 'select sid, name from userX where statusX>0 order by sid', '', 0),
 (18, 0, 'client.imX.form', 0, '<div id="imXform">Message to [!to]</div>', '', '', 0),
 (19, 0, 'form.opener.source', 0, '<div id="opener">[!subject]</div>', '', '', 0),
 (21, 0, 'client.imX', 0, '<div id="imX">Instant messages</div>', '', '', 0),
 (20, 0, 'priority', 0, '<select class="priority"><option value="0">Normal</option><option value="1">Urgent</option></select>', '', '', 0),
 (100, 0, 'news', 0, '<table class="news"><!--row--><tr><td>[!sid]</td><td>[!subject]</td><td>[!createdTime]</td></tr><!--/row--></table>', 'select sid, subject, contentX, createdTime from postX where modello=''postX'' order by sid', '<div class="item"><h3>[!subject]</h3><p>[!contentX]</p></div>', 20),
 (101, 0, 'notice', 10, '<div class="notice">Notice for everyone [!comment]</div>', '', '', 0),
 (110, 0, 'documents', 0, '<div class="frame"><iframe src="catalogue.aspx?sid=[!ex.sid]&name=[!ex.name]"></iframe></div>', '', '', 0),
 (111, 110, 'documents.policies', 0, '<ul class="policies"><li>Travel</li></ul>', '', '', 0),
 (120, 0, 'postX', 0, '', 'select * from postX', '<div class="post"><h3>[!subject]</h3><p>[!contentX]</p></div>', 0),
 (950001, 0, 'cms', 0, '<div class="cms">[!active.post]<!--row--><h3>[!subject]</h3><!--/row--></div>', 'select subject from postX where modello=''postX.bulletin'' order by sid', '', 0),
 (950002, 0, 'developer', 0, '<pre class="developer">[!active.post]</pre>', '', '', 0);

-- The steps of each workflow: the screens it passes, in order; the last is its stop.
insert into workflowX(sid, name, flowX, stepsX) values
 (1, 'Expense claim', '<flow><step id="apply"/><step id="check"/></flow>', '[{"page": "formTaskflow", "name": "Apply", "form": "<input id=\"subject\" value=\"[!subject]\"><input id=\"priority\" value=\"[!priority]\">", "actions": "okCancel", "codes": "5,150", "script": "var claim=\"[!subject]\";"}, {"page": "formTaskflowCondition", "name": "Check", "form": "<input id=\"priority\"><input id=\"subject\">", "code": "user.level >= 5 && manager<br>/*//*/<br>if([!priority]>3) return 0"}, {"page": "formToSelectResponsor", "name": "Approver", "mode": 0, "responsors": "manager", "participants": "staff", "requester": "Administrator"}, {"page": "formNotify", "name": "Notify", "notice": "Sending the claim [!subject]", "timeout": 500}, {"page": "workflowStop", "name": "Done", "inform": "claim submitted"}]'),
 (2, 'Leave request', '', '[{"page": "workflowForm", "name": "Request", "notice": "Ask for leave", "form": "<input id=\"subject\" value=\"[!subject]\">", "actions": "okCancel", "actionNames": "Send,Withdraw", "script": "<script>var leave=\"[!subject]\";</script>"}, {"page": "workflowForm1", "name": "Review", "form": "<script src=\"../common/view.js\"></script><div id=\"review\">Review [!subject]</div><script>workflowActionsShow(\"ok\")</script>"}, {"page": "formToSelectOldProc", "name": "Send back"}, {"page": "workflowStopForm", "name": "Summary", "form": "<div id=\"summary\">Leave [!subject]</div>", "actions": "ok"}]'),
 (3, 'Notice', '', '[{"page": "workflowForm", "name": "Notice", "form": "<input id=\"subject\">", "actions": "ok"}, {"page": "workflowStop", "name": "Done", "inform": "notice filed"}]'),
 (4, 'Bulk form', '', '[{"page": "workflowFormBatch", "name": "Bulk", "notice": "Fill in every row", "form": "<input id=\"subject\">", "actions": "ok", "request": "sid=3"}]'),
 (5, 'Countersign', '', '[{"page": "formTaskflowCondition", "name": "Countersign", "form": "<input id=\"subject\">", "code": "151 && return 1"}, {"page": "workflowStop", "name": "Done", "inform": "system.catalogue.refresh"}]'),
 (6, 'Withdrawn', '', '[{"page": "workflowForm", "name": "Draft", "form": "<input id=\"subject\">", "actions": "okCancel"}, {"page": "workflowStop", "name": "Closed"}]'),
 (7, 'Retired', '', '[{"page": "workflowStop", "name": "Retired", "error": "this workflow is retired"}]');

insert into postX(sid, psid, subject, contentX, long0, createdTime) values
 (1, 0, 'Office closed on Friday', 'The office is closed for maintenance.', 100, '2026-12-01 09:00:00'),
 (2, 0, 'New expense policy', 'Expenses are filed through the workflow.', 100, '2026-12-02 10:30:00');
insert into postX(sid, psid, modello, subject, contentX, long0, createdTime) values
 (3, 0, 'postX.bulletin', 'Holiday schedule', 'The office closes on the 24th.', 950001, '2026-12-03 08:00:00');

-- A catalogue's finder: its search fields above the rows that match.
update catalogueX set viewFinder='<div class="finder"><input id="words" fullWidth="300px"> <span id="to">to</span> <input id="words2"> <label><input type="radio" name="field" value="subject">Subject</label> <label><input type="radio" name="field" value="createdTime" dbf.type="date">Date</label></div><table class="news"><!--row--><tr><td>[!sid]</td><td>[!subject]</td><td>[!createdTime]</td></tr><!--/row--></table>' where sid=100;
