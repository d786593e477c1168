/*
 * Serves a catalogue search page: it makes sure a catalogue sits in the session, writes the form
 * head, and checks the user's right to the requested catalogue. If allowed, it turns the
 * query-string field, words and fieldType into a filter string with an optional order by and
 * passes it to catalogue.getFinder. It then writes client script that restores the search box
 * state and reloads the page with new parameters on find. The form foot is written whether or not
 * the search ran.
 */
using System;
using System.Data;
using comvcLib;
using couserLib;

namespace view.view
{
	/// <summary>
	/// The rights checkRightObject asks for.
	/// </summary>
	static class R
	{
		/// <summary>
		/// Passed as the right kind to checkRightObject in the access check below.
		/// </summary>
		public const int Select = 0;
	}

	public partial class finder : System.Web.UI.Page
	{
        protected void Page_Load(System.Object sender, System.EventArgs e)
        {
			Icolloa_catalogue catalogue=(Icolloa_catalogue)Session["catalogue"];
			if(catalogue==null)
			{
				// If login does not succeed, the method returns before writing the head or the
				// foot.
				if(Global.colloaLogin(Application,Session,Request,Response)) catalogue=(Icolloa_catalogue)Session["catalogue"];
				else return;
			}
			
			Response.Expires=(int)Application["system.ui.expires"];
			Response.Buffer=true;
			// The [!name] placeholder in the session's head template gets the URL-decoded, then
			// HTML-encoded, name; Flush sends the head before the finder output is built.
			Response.Write(((string)Session["system.form.head"]).Replace("[!name]",Server.HtmlEncode(Server.UrlDecode(Request.QueryString["name"]))));
			Response.Flush();

			Icolloa_user user=(Icolloa_user)Session["user"];
            // A missing value converts to 0; non-numeric text throws here, outside the try block,
            // so the error template is not used.
            int catalogueID=Convert.ToInt32(Request.QueryString["catalogue"]);
            int sessionID=Convert.ToInt32(Request.QueryString["sid"]);

			// Access is granted by a positive right or by the id appearing in the comma-delimited
			// portal list; the surrounding commas make it match whole entries, so ",12," is not
			// found in ",112,".
			if(user.checkRightObject("catalogueX",catalogueID,R.Select)>0||((string)Application["system.cataloguePortal.rightX"]).IndexOf(","+Request.QueryString["catalogue"]+",")>=0)
			{
				string sCriteria=null;

				string sField=Request.QueryString["field"];
				string sWords=Request.QueryString["words"];
				string sWords2=Request.QueryString["words2"];
				if(sField!=null)
				{
					// The field may start with one @ or *, followed only by word characters, dots
					// and brackets; anything else throws.
					if(!System.Text.RegularExpressions.Regex.IsMatch(sField,@"^[@*]?[\w\.\[\]]+$")) throw new Exception("invalid field");
					switch(Request.QueryString["fieldType"])
					{
						case "date":
						case "datetime":
						if(sWords!=null)
						{
							// The converted value is discarded; the call only rejects unparsable
							// text, and the raw string goes between # delimiters.
							Convert.ToDateTime(sWords);
							if(sWords2!=null)
							{
								Convert.ToDateTime(sWords2);
								// A date-only upper bound d becomes <=#d 23:59:59#, so the whole
								// last day is included; a value with a time is used as given.
								if(sWords2.IndexOf(":")<0) sCriteria=sField+">=#"+sWords+"# and "+sField+"<=#"+sWords2+" 23:59:59#";
								else sCriteria=sField+">=#"+sWords+"# and "+sField+"<=#"+sWords2+"#";
							}
							else sCriteria=sField+">=#"+sWords+"#";
						}
						else if(sWords2!=null)
						{
							Convert.ToDateTime(sWords2);
							if(sWords2.IndexOf(":")<0) sCriteria=sField+"<=#"+sWords2+" 23:59:59#";
							else sCriteria=sField+"<=#"+sWords2+"#";
						}
						break;
                        
                        case "number":
                        case "amount":
						if(sWords!=null)
						{
							// Commas are stripped before conversion, so "1,200.50" becomes
							// 1200.50.
							if(sWords2!=null) sCriteria=sField+">="+Convert.ToDecimal(sWords.Replace(",",""))+" and "+sField+"<="+Convert.ToDecimal(sWords2.Replace(",",""));
							else sCriteria=sField+">="+Convert.ToDecimal(sWords.Replace(",",""));
						}
						else if(sWords2!=null) sCriteria=sField+"<="+Convert.ToDecimal(sWords2.Replace(",",""));
						break;
                            
                        default:
						// For text fields only words is used; words2 is ignored.
						if(sWords!=null)
						{
							string sWordsSql=sWords.Replace("'","''");
							// Quotes are doubled first; @ gives exact match, * gives starts-with,
							// no prefix gives contains, e.g. "*code" with "A1" gives code like
							// 'A1%'.
							if(sField.Substring(0,1)=="@") sCriteria=sField.Substring(1)+"='"+sWordsSql+"'";
							else if(sField.Substring(0,1)=="*") sCriteria=sField.Substring(1)+" like '"+sWordsSql+"%'";
							else sCriteria=sField+" like '%"+sWordsSql+"%'";
						}
						break;
					}
				}
				// Ordering is added only when a filter exists and orderBy has just word
				// characters, dots, brackets, commas and spaces.
				if(sCriteria!=null&&Request.QueryString["orderBy"]!=null&&System.Text.RegularExpressions.Regex.IsMatch(Request.QueryString["orderBy"],@"^[\w\.\[\], ]+$")) sCriteria+=" order by "+Request.QueryString["orderBy"];
				
				try
				{
					// pageRows from the query string overrides the catalogue's default; the whole
					// query string is passed along.
					Response.Write(catalogue.getFinder(catalogueID,sessionID,sCriteria,Request.QueryString.ToString(),Request.QueryString["pageRows"]!=null?Convert.ToInt32(Request.QueryString["pageRows"]):catalogue.pageRows));

					Response.Write("<script language=javaScript>var _sCriteria=\""+System.Web.HttpUtility.JavaScriptStringEncode(sCriteria)+"\";");
					Response.Write("\n");

					// These handlers cancel the listed keys in the word boxes, and Enter runs the
					// search.
					Response.Write("function checkKey(){var vKey=event.keyCode; if(vKey==34||vKey==37||vKey==38||vKey==39||vKey==40||vKey==41||vKey==91||vKey==93) event.returnValue=false;}");
					Response.Write("function checkKeyListener(evt){var vKey=evt.which; if(vKey==34||vKey==37||vKey==38||vKey==39||vKey==40||vKey==41||vKey==91||vKey==93) evt.preventDefault();}");
					Response.Write("function checkEnter(){if(event.keyCode==13) formOnFind();}");
					Response.Write("function checkEnterListener(evt){if(evt.which==13) formOnFind();}");
					
					Response.Write("\n");

					Response.Write("var eWords=document.getElementById('words');");
					// Both branches are needed because the script supports browsers with
					// addEventListener and those with only attachEvent.
					Response.Write("if(eWords.addEventListener) {eWords.addEventListener('keypress', checkKeyListener, false);"
					+"eWords.addEventListener('keyup', checkEnterListener, false);} "
					+"else {eWords.attachEvent('onkeypress', checkKey);"
					+"eWords.attachEvent('onkeyup', checkEnter);}");
					
					Response.Write("var eWords2=document.getElementById('words2');");
					Response.Write("if(eWords2) {eWords2.value=\""+System.Web.HttpUtility.JavaScriptStringEncode(sWords2)+"\"; "
					+"if(eWords2.addEventListener) {eWords2.addEventListener('keypress', checkKeyListener, false);"
					+"eWords2.addEventListener('keyup', checkEnterListener, false);} "
					+"else {eWords2.attachEvent('onkeypress', checkKey);"
					+"eWords2.attachEvent('onkeyup', checkEnter);}}");
					
					Response.Write("\n");
					Response.Write("var sWordsWidth=eWords.style.width; var sWordsFullWidth=eWords.getAttribute('fullWidth');");
					// A typed field shows the second box and the "to" label; otherwise the first
					// box widens to its fullWidth attribute or 550px.
					Response.Write("function showWords2(){ if(ecType.indexOf('date')==0&&eWords.onfocus==null) formOnLoad(); eWords.style.width=sWordsWidth; eWords2.style.display='inline'; if(document.getElementById('to')) document.getElementById('to').style.display='inline'; }");
					Response.Write("function hideWords2(){ eWords.style.width=sWordsFullWidth?sWordsFullWidth:'550px'; eWords2.style.display='none'; if(document.getElementById('to')) document.getElementById('to').style.display='none'; }");
					// Elements named field pick the column; the one matching the requested field
					// is checked, or the first when none was requested, and its dbf.type decides
					// whether the range box shows.
					Response.Write("var ecType='', ec=document.getElementsByName('field');if(eWords2) { for(var i=0;i<ec.length;i++) { ec[i].onclick=function(){ if(ecType=this.getAttribute('dbf.type')) showWords2(); else hideWords2(); };"+(sField!=null?" if(ec[i].value==\""+System.Web.HttpUtility.JavaScriptStringEncode(sField)+"\"){ ec[i].checked=true; if(ecType=ec[i].getAttribute('dbf.type')) showWords2(); else hideWords2(); }":"")+"}"+(sField==null?"ec[0].checked=true; if(ecType=ec[0].getAttribute('dbf.type')) showWords2(); else hideWords2();":"")+"}else { for(var i=0;i<ec.length;i++) { if(ec[i].value==\""+System.Web.HttpUtility.JavaScriptStringEncode(sField)+"\"){ ec[i].checked=true; break; }}}");
					Response.Write("\n");

					// Focus goes to the words box unless a date field is selected.
					Response.Write("eWords.value=\""+System.Web.HttpUtility.JavaScriptStringEncode(sWords)+"\"; if(ecType==null||ecType.indexOf('date')<0) eWords.focus();");
					Response.Write("\n");
					// formOnFind trims both boxes, checks typed values with fieldCheckByForm, cuts
					// the URL at the first &field, &orderBy or &page marker, and reloads with the
					// new parameters.
					Response.Write("function formOnFind(){"
					+"var sWords = eWords.value.replace(/(^\\s*)|(\\s*$)/g,'');"
					+"var sWords2 = (eWords2?eWords2.value.replace(/(^\\s*)|(\\s*$)/g,''):'');"
					+"if(sWords.length==0 && sWords2.length==0) {eWords.focus(); return;}" //检查是否有检索文字／日期、有没有选择字段
					+"for(var i=0;i<ec.length;i++) {if(ec[i].checked){ "
					+"var sType=ec[i].getAttribute('dbf.type'); "
					+"if(sType) { if(sWords.length>0&&!fieldCheckByForm(sType,sWords)) {eWords.focus(); return;} if(sWords2.length>0&&!fieldCheckByForm(sType,sWords2)) {eWords2.focus(); return;}} "
					+"var s=location.href; var n=s.indexOf('&field='); if(n>0) s=s.substr(0,n); else { n=s.indexOf('&orderBy='); if(n>0) s=s.substr(0,n); else { n=s.indexOf('&page='); if(n>0) s=s.substr(0,n); }}"
					+"location.replace(s+'&field='+ec[i].value+(sWords.length>0?'&words='+escape(sWords):'')+(sWords2.length>0?'&words2='+escape(sWords2):'')+(sType?'&fieldType='+sType:''));"
					+"break; }}}");
					Response.Write("\n");
					Response.Write("</script>");
				}
				catch(Exception ex)
				{
					// Failures from getFinder are shown through the error template, and the foot
					// is still written after it.
					Response.Write(((string)Application["system.ui.error"]).Replace("[!error]",ex.Message));
				}
			}
			else Response.Write(((string)Application["system.ui.error"]).Replace("[!error]","no right"));
			user=null;

			Response.Write(Session["system.form.foot"]);

			catalogue=null;
		}
	}
}
