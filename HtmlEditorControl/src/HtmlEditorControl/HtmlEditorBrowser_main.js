// Editor page script, part 2 of 3: selection, formatting, lists, direction, colours, links and the page events.

// Set by the C# after these scripts (and allowLinksDetect, capitalizeFirstLetter, maybe before): declared without values.
var transparentSelectionStyleName, allowModify, dragDropSelectionId, tableDesignStyleName, RESIZE_BAR_CLASS, regex, fontUnits, allowLinksDetect, capitalizeFirstLetter;
var selection = document.getSelection(), typedSize = null;

// Calls a native callback of the C# with an element, when it is registered.
function notify(name, el)
{
	if (typeof(window[name]) === 'function')
		window[name](el);
}

function changed()
{
	if (allowModify)
		notify('textModified', document.body);
}

function selRange()
{
	return selection.rangeCount ? selection.getRangeAt(0) : null;
}

function elementOf(n)
{
	return n && (n.nodeType == 1 ? n : n.parentElement);
}

// The element at the start of the selection.
function selNode()
{
	var r = selRange();
	return r && elementOf(r.startContainer);
}

function setRange(r)
{
	selection.removeAllRanges();
	selection.addRange(r);
}

function execCommandText(command, data)
{
	return document.execCommand(command, false, data);
}

// The text nodes that the range r touches.
function textsIn(r)
{
	var c = r.commonAncestorContainer, a = [], w = document.createTreeWalker(c.nodeType == 3 ? c.parentNode : c, NodeFilter.SHOW_TEXT), t;
	while (t = w.nextNode())
		if (t.length && r.intersectsNode(t))
			a.push(t);
	return a;
}

// A <font size> as a span of font size v (the font itself when it has other attributes).
function sizeSpan(x, v)
{
	var s = x.attributes.length > 1 ? x : document.createElement('span');
	x.removeAttribute('size');
	if (s != x)
	{
		s.append.apply(s, x.childNodes);
		x.replaceWith(s);
	}
	s.style.fontSize = v;
	return s;
}

// fontSize drops the other sizes inside the selection and puts <font size> around the text that it changes: those
// become spans of emSize + unit, and the selected text outside them (already of that size) gets such spans too.
// At a caret, the <font size> that the next typing makes becomes such a span (typedSize).
function setFontSize(size, emSize, unit)
{
	var r, f, a, v = emSize + unit;
	document.execCommand('styleWithCSS', false, false);
	document.execCommand('fontSize', false, size);
	r = selRange();
	if (!r || r.collapsed)
	{
		typedSize = [size, v];
		return;
	}
	f = [].filter.call(document.body.querySelectorAll('font[size="' + size + '"]'), function (x) { return r.intersectsNode(x); });
	if (r.endContainer.nodeType == 3)
		r.endContainer.splitText(r.endOffset);
	if (r.startContainer.nodeType == 3 && r.startOffset)
		r.setStart(r.startContainer.splitText(r.startOffset), 0);
	a = textsIn(r);
	f = f.map(function (x) { return sizeSpan(x, v); });
	a.forEach(function (t)
	{
		var s = document.createElement('span');
		if (!f.some(function (x) { return x.contains(t); }))
		{
			s.style.fontSize = v;
			t.before(s);
			s.append(t);
		}
	});
	if (a.length)
		selection.setBaseAndExtent(a[0], 0, a[a.length - 1], a[a.length - 1].length);
	changed();
}

function removeFormatting()
{
	document.execCommand('removeFormat');
}

// Strips the characters of chars from both ends of str; a font list's first name keeps its quotes as ' (the C# strips them).
function trim(str, chars)
{
	chars = '[' + chars.replace(/[\]\\^-]/g, '\\$&') + ']+';
	return (str || '').replace(/^"([^"]*)",/, "'$1',").replace(new RegExp('^' + chars + '|' + chars + '$', 'g'), '');
}

function listAt()
{
	var e = selNode();
	return e && e.closest('ol,ul');
}

// Makes (or removes, when it already is one of this type) a list of tag at the selection, with the type attribute.
function setList(tag, type)
{
	var l = listAt();
	if (!l || l.tagName != tag || (l.getAttribute('type') || '') == type)
	{
		document.execCommand(tag == 'OL' ? 'insertOrderedList' : 'insertUnorderedList');
		l = listAt();
	}
	if (l && l.tagName == tag)
	{
		// Chromium may split the list: each list of the tag that the selection touches gets the type.
		var r = selRange();
		document.body.querySelectorAll(tag).forEach(function (x)
		{
			if (!r.intersectsNode(x))
				return;
			if (type)
				x.setAttribute('type', type);
			else
				x.removeAttribute('type');
		});
		changed();
	}
}

function insertOrderedList(type)
{
	setList('OL', type);
}

function insertUnorderedList(type)
{
	setList('UL', type);
}

function getListType()
{
	var l = listAt();
	return l ? l.getAttribute('type') || (l.tagName == 'OL' ? '1' : 'disc') : null;
}

function blockOf(n)
{
	for (var e = elementOf(n); e && e != document.body; e = e.parentElement)
		if (!/^inline/.test(getComputedStyle(e).display))
			return e;
	return document.body;
}

// The blocks that hold the selection's ends and its text.
function selBlocks()
{
	var r = selRange(), s = new Set();
	if (r)
	{
		s.add(blockOf(r.startContainer)).add(blockOf(r.endContainer));
		textsIn(r).forEach(function (t)
		{
			if (/\S/.test(t.data))
				s.add(blockOf(t));
		});
	}
	return s;
}

function setDir(d)
{
	if (!selection.rangeCount)
		selection.collapse(document.body, 0);
	if (selBlocks().has(document.body))
		document.execCommand('formatBlock', false, 'div');
	selBlocks().forEach(function (b) { b.dir = d; });
	changed();
}

function formatLtr()
{
	setDir('ltr');
}

function formatRtl()
{
	setDir('rtl');
}

function dirAt()
{
	var e = selNode();
	e = e && e.closest('[dir]');
	return e ? e.dir : '';
}

function isLtr()
{
	return dirAt() == 'ltr';
}

function isRtl()
{
	return dirAt() == 'rtl';
}

function getAlignment()
{
	return ['justifyCenter', 'justifyRight', 'justifyFull'].find(function (c) { return document.queryCommandState(c); }) || 'justifyLeft';
}

function getSelectionParentElement()
{
	var r = selRange();
	return r ? elementOf(r.commonAncestorContainer) : document.body;
}

// Any CSS colour as [r, g, b, a].
function ColorToColorArray(c)
{
	var e = document.createElement('i'), a;
	e.style.color = c;
	document.documentElement.appendChild(e);
	a = getComputedStyle(e).color.match(/[\d.]+/g).map(Number);
	e.remove();
	if (a.length < 4)
		a.push(1);
	return a;
}

function ColorArraysEqual(a, b)
{
	return a.length == b.length && a.every(function (v, i) { return v == b[i]; });
}

// The link around the selection; with inner, also a link inside it.
function getLink(inner)
{
	var r = selRange(), a = r && elementOf(r.commonAncestorContainer).closest('a');
	if (r && !a && inner)
		a = [].find.call(document.body.getElementsByTagName('a'), function (x) { return r.intersectsNode(x); });
	return a || null;
}

function isFullySelected(a)
{
	var r = selRange();
	return !!r && r.intersectsNode(a) && r.toString() == a.textContent;
}

function removeLink()
{
	var a = getLink(true), r = document.createRange();
	if (a)
	{
		r.selectNodeContents(a);
		setRange(r);
		document.execCommand('unlink');
	}
}

var linkEvents = { mouseenter: 'linkMouseEnter', mouseleave: 'linkMouseLeave', click: 'linkClick' };

function onLinkEvent(e)
{
	notify(linkEvents[e.type], this);
}

function setEventsToLink(a)
{
	if (a)
		for (var k in linkEvents)
			a.addEventListener(k, onLinkEvent);
}

function setLinksCallbacks()
{
	document.querySelectorAll('a').forEach(setEventsToLink);
}

// Turns the URL in the word before the caret into a link (before a space or a line break goes in).
function autoLink()
{
	var n = selection.anchorNode, o = selection.anchorOffset, r = document.createRange(), w, m, a;
	if (!selection.isCollapsed || !n || n.nodeType != 3 || n.parentElement.closest('a'))
		return;
	w = n.data.slice(0, o).match(/\S*$/)[0];
	m = w && regex.exec(w);
	if (!m || !m[0])
		return;
	o -= w.length - m.index;
	r.setStart(n, o);
	r.setEnd(n, o + m[0].length);
	setRange(r);
	document.execCommand('createLink', false, (/^[a-z]+:/i.test(m[0]) ? '' : m[0].includes('@') ? 'mailto:' : 'http://') + m[0]);
	a = getLink(true);
	setEventsToLink(a);
	if (a)
		selection.collapse(a.parentNode, [].indexOf.call(a.parentNode.childNodes, a) + 1);
}

function onBeforeInput(e)
{
	var r = selRange(), b;
	if (e.inputType == 'insertParagraph' || e.inputType == 'insertLineBreak' || e.data == ' ')
	{
		if (allowLinksDetect)
			autoLink();
	}
	else if (capitalizeFirstLetter && r && e.inputType == 'insertText' && e.data && e.data.length == 1 && e.data != e.data.toUpperCase())
	{
		// The first letter of a block, or after . ! ? and a space, goes in upper case.
		b = document.createRange();
		b.setStart(blockOf(r.startContainer), 0);
		b.setEnd(r.startContainer, r.startOffset);
		if (/(^\s*|[.!?]\s+)$/.test(b.toString()))
		{
			e.preventDefault();
			document.execCommand('insertText', false, e.data.toUpperCase());
		}
	}
}

function onInput()
{
	var e = typedSize && selNode(), n = selection.anchorNode, o = selection.anchorOffset;
	if (e && e.matches('font[size="' + typedSize[0] + '"]'))
	{
		sizeSpan(e, typedSize[1]);
		selection.collapse(n, o);
	}
	typedSize = null;
	changed();
}

function onSelectionChange()
{
	if (resetResizeRectOnSelectionChange || (selectedElm && selectedElm.tagName == 'IMG' && heldImage() != selectedElm))
	{
		resetResizeRectOnSelectionChange = false;
		selectedElm = null;
	}
	refreshBars();
	notify('selectionChange', getSelectionParentElement());
}

function refreshBars()
{
	updateResizeRect(getImage() || getTable());
}

var pageEvents =
{
	selectionchange: onSelectionChange,
	input: onInput,
	beforeinput: onBeforeInput,
	mousedown: function (e) { selectedElm = e.target; },
	click: imageClick,
	mouseup: function (e) { notify('mouseUp', e.target); }
};

function onScroll()
{
	notify('windowScroll', document.body);
}

// Binds the document's handlers (once each) and those of its links.
function assignEvents()
{
	for (var k in pageEvents)
		document.addEventListener(k, pageEvents[k]);
	window.addEventListener('scroll', onScroll);
	window.addEventListener('resize', refreshBars);
	setLinksCallbacks();
}

function scrollToSelectionElement()
{
	var e = selNode();
	if (e)
		e.scrollIntoViewIfNeeded();
}

// Shows where a drop goes: a marker span at the point, instead of the previous one.
function showDragCaretOnPosition(x, y)
{
	var s = document.getElementById(dragDropSelectionId), r;
	if (s)
		s.remove();
	r = document.caretRangeFromPoint(x, y);
	if (r && document.body.contains(r.startContainer))
	{
		s = document.createElement('span');
		s.id = dragDropSelectionId;
		s.style.cssText = 'border-left:1px solid;margin-left:-1px';
		r.insertNode(s);
	}
}

assignEvents();
var isLoaded = true;
