/*
 * Wires a find and replace dialog to the caller's actions. Each action button passes the current
 * search text, the replacement and the match-case flag, and none of the three action buttons
 * closes the dialog.
 */
using System;
using System.Windows.Forms;
using HtmlEditorControl.Resources;

namespace HtmlEditorControl
{
	public class FormFindAndReplace : FormBase
	{
		public FormFindAndReplace(string findText, Action reset, Action<string, bool> findNext, Action<string, string, bool> replaceOne,
			Action<string, string, bool> replaceAll, bool replace) : base(htmleditorcontrol_base.FindAndReplace)
		{
			var textFind = AddText("textFind", "Find what:", findText);
			var checkMatchCase = AddCheck("checkMatchCase", "Match case");
			var checkReplace = AddCheck("checkReplace", "Replace");
			var textReplace = AddText("textReplace", "Replace with:", null);
			AddButton("buttonCancel", "Close", DialogResult.Cancel);
			var buttonReplaceAll = AddButton("buttonReplaceAll", "Replace All", DialogResult.None, (s, e) => replaceAll(textFind.Text, textReplace.Text, checkMatchCase.Checked));
			var buttonReplace = AddButton("buttonReplace", "Replace", DialogResult.None, (s, e) => replaceOne(textFind.Text, textReplace.Text, checkMatchCase.Checked));
			// AddButton binds Enter only for results other than None, so Find Next is bound here
			// by hand; Enter then searches without closing.
			AcceptButton = AddButton("buttonFindNext", "Find Next", DialogResult.None, (s, e) => findNext(textFind.Text, checkMatchCase.Checked));
			textFind.TextChanged += (s, e) => reset();
			EventHandler toggle = (s, e) => textReplace.Enabled = buttonReplace.Enabled = buttonReplaceAll.Enabled = checkReplace.Checked;
			checkReplace.CheckedChanged += toggle;
			checkReplace.Checked = replace;
			// Called directly because setting Checked to its current value raises no event; when
			// replace is false the box stays unchecked, and without this call the replace controls
			// would stay enabled.
			toggle(null, null);
		}
	}
}
