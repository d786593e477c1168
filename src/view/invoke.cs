/*
 * Turns task rows changed since a stored time mark into per-person messages, then moves the mark
 * forward. Each active task adds a message for each listed responsor or participant who has none
 * yet for the task's current step, and reopens the newest message from an earlier step. A task
 * that is not active has all its open messages set to -1. The time mark is kept in utility under
 * "taskflow.validate.lastTime".
 */
using System;

namespace view {
	public class invoke {
		public void validate(colloaLib.Icolloa_application app) {
			dynamic db = app.get_objects("dbs");
			dynamic form = app.get_objects("form");
			dynamic utility = app.get_objects("utility");
			string sid, lastTime, responsor = "", responsorSource = "";
			int sender;
			string[] responsors;
			string[] responsorSources;
			dynamic rt;
			lastTime = utility["taskflow.validate.lastTime"];
			// An empty mark stops the run, so the key must be set before the first call.
			if (lastTime.Length == 0) return;
			// Rows come oldest first, so after the loop lastTime holds the newest updatedTime that
			// was read.
			dynamic rst = db.executeReader("select * from taskX where modello='taskX' and updatedTime>#" + lastTime + "# order by updatedTime");
			if (rst.EOF) {
				rst = null; return;
			}
			while (!rst.EOF) {
				sid = rst.Fields["sid"].Value.ToString();
				lastTime = rst.Fields["updatedTime"].Value.ToString();
				if (rst.Fields["statusX"].Value > 0) {
					// The two lists are joined with no separator, so each must end in a comma:
					// "7," and "12," give "7,12,".
					responsor = rst.Fields["responsor"].Value + (rst.Fields["participants"].ActualSize > 0 ? rst.Fields["participants"].Value : "");
					responsorSource = rst.Fields["responsorSource"].Value + (rst.Fields["participantsSource"].ActualSize > 0 ? rst.Fields["participantsSource"].Value : "");
					rt = db.executeReader("select ownerX,receiverSource from messageX where modello='taskX' and modelloSid=" + sid + " and subSubject=\"" + rst.Fields["procXSource"].Value.Replace("\"", "\"\"") + "\"");
					while (!rt.EOF) {
						// Drops people who already hold a message for this step. A match counts
						// only between commas, so "7," never takes a piece out of "17,".
						responsor = ("," + responsor).Replace("," + rt.Fields["ownerX"].Value + ",", ",").Substring(1);
						responsorSource = ("," + responsorSource).Replace("," + rt.Fields["receiverSource"].Value + ",", ",").Substring(1);
						rt.MoveNext();
					}
					rt = null;
					// Owners and sources are paired by position, so the two lists must stay in the
					// same order.
					responsors = responsor.Split(',');
					responsorSources = responsorSource.Split(',');
					// "7,12," splits into ["7","12",""]. The empty last item means Length > 1 when
					// at least one person is left, and the loop below stops before that item.
					if (responsors.Length > 1) {
						sender = 0;
						string senderSource = "";
						// The newest message from a different step becomes the sender of the new
						// rows. If there is none, the task's own sender is used.
						rt = db.executeQuery("select TOP 1 * from messageX where modello='taskX' and modelloSid=" + sid + " and subSubject<>\"" + rst.Fields["procXSource"].Value.Replace("\"", "\"\"") + "\" order by sid desc");
						if (!rt.EOF) {
							sender = rt.Fields["ownerX"].Value;
							senderSource = rt.Fields["receiverSource"].Value;
							if (rt.Fields["statusX"].Value > 0 || rt.Fields["contentX"].ActualSize == 0) {
								rt.Fields["statusX"].Value = 0;
								// Fills in the step's content only when it is empty, so existing
								// text is never overwritten.
								if (rt.Fields["contentX"].ActualSize == 0) rt.Fields["contentX"].Value = rst.Fields["messageX"].Value;
								db.updateRecordset(rt, 1);
							}
						}
						for (int i = 0; i < responsors.Length - 1; i++) {
							rt.AddNew();
							rt.Fields["psid"].Value = 0;
							rt.Fields["sid"].Value = form.getUniqueId("messageX", "sid");
							rt.Fields["modello"].Value = "taskX";
							rt.Fields["modelloSid"].Value = sid;
							rt.Fields["flowSid"].Value = rst.Fields["flowSid"].Value;
							rt.Fields["subject"].Value = rst.Fields["subject"].Value;
							rt.Fields["subSubject"].Value = rst.Fields["procXSource"].Value;
							rt.Fields["priority"].Value = rst.Fields["priority"].Value;
							rt.Fields["statusX"].Value = rst.Fields["statusX"].Value;
							if (sender > 0) {
								rt.Fields["sender"].Value = sender;
								rt.Fields["senderSource"].Value = senderSource;
							} else {
								rt.Fields["sender"].Value = rst.Fields["sender"].Value;
								rt.Fields["senderSource"].Value = rst.Fields["senderSource"].Value;
							}
							rt.Fields["ownerX"].Value = responsors[i];
							rt.Fields["receiverSource"].Value = responsorSources[i];
							rt.Fields["createdTime"].Value = utility.now();
							rt.Fields["alertTime"].Value = rst.Fields["alertTime"].Value;
							db.updateRecordset(rt, 1);
						}
						rt = null;
					}
				} else {
					db.executeNonQuery("update messageX set statusX=-1 where modello='taskX' and modelloSid=" + sid + " and statusX>-1");
				}
				rst.MoveNext();
			}
			rst = null;
			// The mark is only written after every row is done. If a run stops early, the same
			// rows are read again next time.
			utility["taskflow.validate.lastTime"] = lastTime;
		}
	}
}
