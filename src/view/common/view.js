// The pages' client script: the captions they read from translate, the workflow step's action
// buttons and how an action is posted, and the helpers their output calls.
var _sLang = '';

var translate = {
	ok: 'OK', cancel: 'Cancel', save: 'Save', saveDraft: 'Save draft', printForm: 'Print', rejectTo: 'Reject to',
	withdraw: 'Withdraw', forwardTo: 'Forward to', attachments: 'Attachments', cc: 'Cc', select: 'Select',
	closeAfterPrint: 'Close this window?', eventHandle: 'Event handler', inputComments: 'Comments',
	selectNextResponsor: 'Select the next responsor', selectNextParticipants: 'Select the next participants',
	setTaskProcessed: 'Mark the task as processed',
	wordEditorActions: '<input type=button value="Save" onclick="onAction(1,\'The form that opened this editor is closed\',\'Saved\',\'Nothing saved\')"><br><input type=button value="Close" onclick="onAction(0)">'
};

function $translate(sKey) { return translate[sKey]; }

// The answer's text to a GET, or to a form post of sBody.
function ajax(sUrl, sBody) {
	var x = new XMLHttpRequest();
	x.open(sBody == null ? 'GET' : 'POST', sUrl, false);
	if (sBody != null) x.setRequestHeader('Content-Type', 'application/x-www-form-urlencoded');
	x.send(sBody == null ? null : sBody);
	return x.responseText;
}

// A form field by id, as the task-flow conditions read it.
function $(sId) {
	var e = document.getElementById(sId);
	return {
		value: function () { return e ? e.value : ''; },
		number: function () { return Number(String(e ? e.value : '').replace(/,/g, '')) || 0; }
	};
}

// The step's buttons: okCancel, ok, cancel or cancelByOK, captioned by the comma-separated names.
function workflowActionsShow(sActions, sNames) {
	var names = sNames ? sNames.split(',') : [];
	var actions = { okCancel: [['ok', 1], ['cancel', -1]], ok: [['ok', 1]], cancel: [['cancel', -1]], cancelByOK: [['ok', -1]] }[sActions] || [];
	for (var i = 0; i < actions.length; i++) workflowActionShow(names[i] || translate[actions[i][0]], actions[i][1], actions[i][1] > 0 ? 1 : 0);
}

// One button for the action; bFirst puts it before the buttons already shown.
function workflowActionShow(sCaption, nAction, bPostForm, bFirst) {
	var bar = document.getElementById('_workflowActions');
	if (!bar) {
		bar = document.createElement('div');
		bar.id = '_workflowActions';
		document.body.appendChild(bar);
	}
	var e = document.createElement('input');
	e.type = 'button';
	e.value = sCaption;
	e.onclick = function () { workflowAction(sCaption, nAction, bPostForm); };
	bar.insertBefore(e, bFirst ? bar.firstChild : null);
}

// name=value pairs of the form fields, the view state the engine takes.
function formValues() {
	var pairs = [];
	for (var f = 0; f < document.forms.length; f++) {
		var ec = document.forms[f].elements;
		for (var i = 0; i < ec.length; i++) {
			var e = ec[i], sName = e.id || e.name;
			if (!sName || e.id == 'viewState' || /button|submit|file/.test(e.type) || (/checkbox|radio/.test(e.type) && !e.checked)) continue;
			pairs.push(encodeURIComponent(sName) + '=' + encodeURIComponent(e.value));
		}
	}
	return pairs.join('&');
}

// Posts the action to the page's own address and goes to the step it answers; print (5) opens
// the step's print page. The page's onActionAfter may stop it (0) or set the view state itself,
// which then goes in the address.
function workflowAction(sName, nAction, bPostForm) {
	if (nAction == 5) {
		window.open(location.pathname.replace(/[^\/]*$/, /\.aspx$/.test(location.pathname) ? 'print.aspx' : 'print') + location.search);
		return;
	}
	var state = document.getElementById('viewState');
	if (state) state.value = '';
	if (typeof window.onActionAfter == 'function' && onActionAfter(nAction, sName, bPostForm) < 1) return;
	if (state && state.form.getAttribute('action')) {
		// The batch and stop forms post their fields to the workflow they start.
		state.value = formValues();
		state.form.submit();
		return;
	}
	var sUrl = location.href + '&action=' + nAction + '&actionName=' + encodeURIComponent(sName), sBody = null;
	if (state && state.value.length > 0) sUrl += '&viewState=' + state.value;
	else if (bPostForm && nAction > 0) sBody = 'viewState=' + encodeURIComponent(formValues());
	var sAnswer = ajax(sUrl, sBody);
	if (/^\w+(\.aspx)?\?context=/.test(sAnswer)) location.replace(sAnswer);
	else alert(sAnswer);
}

function formOnLoad() {
	if (typeof window.onLoad == 'function') onLoad();
}

function windowClose(n, bRefresh) {
	if (bRefresh && window.opener && !window.opener.closed) window.opener.location.reload();
	window.close();
}

// Picks the field's value from its dbf.source: uploaded files, or the rows of a catalogue.
function fieldGetValueBySource(sId, element) {
	var field = document.getElementById(sId), sSource = field.getAttribute('dbf.source');
	var box = document.getElementById('_source.' + sId);
	if (!box) {
		box = document.createElement('div');
		box.id = '_source.' + sId;
		field.appendChild(box);
	}
	if (sSource == 'files') {
		box.innerHTML = "<iframe src='../view/fieldFile.aspx?field=" + encodeURIComponent(sId) + "'></iframe>";
		return;
	}
	box.innerHTML = ajax('../view/fieldSource.aspx?source=' + encodeURIComponent(sSource));
	box.onclick = function (evt) {
		var li = evt.target.closest('li');
		if (!li) return;
		var span = document.createElement('span');
		span.setAttribute('value', li.getAttribute('value') || li.id);
		span.textContent = li.textContent;
		document.getElementById('e.' + sId).appendChild(span);
		document.getElementById('e.' + sId).appendChild(document.createTextNode(','));
	};
}

// fieldFile.aspx answers each stored file here: a link to it in the field.
function onFieldFileUploaded(sField, sContentType, sName, sExt, sFile, nSize) {
	var a = document.createElement('a');
	a.href = '../view/file.aspx?name=' + encodeURIComponent(sName) + '&contentType=' + encodeURIComponent(sContentType) + '&file=' + encodeURIComponent(sFile);
	a.target = '_blank';
	a.textContent = sName;
	document.getElementById('e.' + sField).appendChild(a);
	document.getElementById('e.' + sField).appendChild(document.createTextNode(' '));
}

// Sends sContent to each user picked in sReceivers as an instant message; the count sent.
function $sendMessage(sSubject, sReceivers, sReserved, sContent, sSid) {
	var box = document.createElement('div'), n = 0;
	box.innerHTML = sReceivers;
	var ec = box.getElementsByTagName('span');
	for (var i = 0; i < ec.length; i++) {
		var sGroup = ajax('../view/imX.ashx?key=getGroupByUser&userX=' + encodeURIComponent(ec[i].getAttribute('value')) + '&userXSource=' + encodeURIComponent(ec[i].textContent));
		if (!/^\d+$/.test(sGroup)) { alert(sGroup); return 0; }
		ajax('../view/imX.ashx?key=sendMessage&groupSid=' + sGroup, 'contentX=' + encodeURIComponent(sSubject + '<br>' + sContent) + '&shortMessage=' + encodeURIComponent(sSubject));
		n++;
	}
	return n;
}

// Whether sWords is a value of the finder field's type.
function fieldCheckByForm(sType, sWords) {
	var ok = sType.indexOf('date') == 0 ? /^\d{4}-\d{1,2}-\d{1,2}( \d{1,2}:\d{2}(:\d{2})?)?$/.test(sWords) : !/number|amount/.test(sType) || !isNaN(Number(sWords.replace(/,/g, '')));
	if (!ok) alert(sWords + ' : not a ' + sType);
	return ok;
}

// Links to each of the pages, the current one marked.
function cataloguePages2(nPages, nPage) {
	var sUrl = location.href.replace(/&page=\d*/, ''), m = /[?&]page=(\d+)/.exec(location.search), nCurrent = m ? Number(m[1]) : nPage;
	for (var i = 1; i <= nPages; i++) document.write(i == nCurrent ? ' <b>' + i + '</b>' : ' <a href="' + sUrl + '&page=' + i + '">' + i + '</a>');
}
