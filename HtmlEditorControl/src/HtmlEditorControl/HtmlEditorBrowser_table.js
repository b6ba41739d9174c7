// Editor page script, part 1 of 3 (table, main, image): tables, column resize bars and the bar helpers.

// Removes every UI element (table bars, image rectangle).
function clearBars()
{
	document.querySelectorAll('.' + RESIZE_BAR_CLASS).forEach(function (b) { b.remove(); });
}

// A UI element, outside the body (the C# cleanup drops its class anyway).
function newBar(css)
{
	var b = document.createElement('div');
	b.className = RESIZE_BAR_CLASS;
	b.style.cssText = 'position:absolute;z-index:9999;' + css;
	document.documentElement.appendChild(b);
	return b;
}

// Puts a UI element at viewport position x, y.
function placeBar(b, x, y, w, h)
{
	Object.assign(b.style, { left: x + scrollX + 'px', top: y + scrollY + 'px', width: w + 'px', height: h + 'px' });
}

// Calls move(dx) while el is dragged sideways and end(dx) when the mouse is released.
function dragBar(el, move, end)
{
	el.addEventListener('mousedown', function (e)
	{
		var x = e.pageX;
		function mm(ev) { move(ev.pageX - x); }
		function mu(ev)
		{
			document.removeEventListener('mousemove', mm);
			document.removeEventListener('mouseup', mu, true);
			end(ev.pageX - x);
		}
		e.preventDefault();
		e.stopPropagation();
		document.addEventListener('mousemove', mm);
		document.addEventListener('mouseup', mu, true);
	});
}

function getTable()
{
	var e = selNode();
	return e && e.closest('table');
}

function curCell()
{
	var e = selNode();
	return e && e.closest('td,th');
}

function caretIn(c)
{
	if (c)
		selection.collapse(c, 0);
}

// Grows or shrinks the table to rows × cols; new cells hold <br>.
function editTableRowColumns(t, rows, cols)
{
	while (t.rows.length > rows)
		t.deleteRow(-1);
	while (t.rows.length < rows)
		t.insertRow(-1);
	[].forEach.call(t.rows, function (r)
	{
		while (r.cells.length > cols)
			r.deleteCell(-1);
		while (r.cells.length < cols)
			r.insertCell(-1).innerHTML = '<br>';
	});
	if (t.isConnected)
		changed();
}

function insertTableRow()
{
	var c = curCell(), r, n, i;
	if (!c)
		return;
	r = c.parentElement;
	n = r.parentElement.insertRow(r.sectionRowIndex + 1);
	for (i = 0; i < r.cells.length; i++)
		n.insertCell(-1).innerHTML = '<br>';
	changed();
}

// After a delete: the table goes when it has no rows or row r no cells, else the caret goes to r's cell i (or the last).
function afterDelete(t, r, i)
{
	if (!t.rows.length || !r.cells.length)
		t.remove();
	else
		caretIn(r.cells[Math.min(i, r.cells.length - 1)]);
	changed();
}

function deleteTableRow()
{
	var c = curCell(), t, i;
	if (c)
	{
		t = c.closest('table');
		i = c.parentElement.rowIndex;
		c.parentElement.remove();
		afterDelete(t, t.rows[Math.min(i, t.rows.length - 1)], c.cellIndex);
	}
}

function insertTableColumn()
{
	var c = curCell(), i;
	if (!c)
		return;
	i = c.cellIndex + 1;
	[].forEach.call(c.closest('table').rows, function (r) { r.insertCell(Math.min(i, r.cells.length)).innerHTML = '<br>'; });
	changed();
}

function deleteTableColumn()
{
	var c = curCell(), t, i, r;
	if (c)
	{
		t = c.closest('table');
		i = c.cellIndex;
		r = c.parentElement;
		[].forEach.call(t.rows, function (x) { if (x.cells[i]) x.deleteCell(i); });
		afterDelete(t, r, i);
	}
}

// One bar over the right border of each column; dragging it sets that column's width.
function tableBars(t)
{
	var tr = t.getBoundingClientRect();
	if (t.rows.length)
		[].forEach.call(t.rows[0].cells, function (c, i)
		{
			var x = c.getBoundingClientRect().right - 3, b = newBar('cursor:col-resize'), w = parseFloat(getComputedStyle(c).width);
			placeBar(b, x, tr.top, 6, tr.height);
			dragBar(b, function (dx)
			{
				b.classList.add('resize_bar_dragging');
				placeBar(b, x + dx, tr.top, 6, tr.height);
			}, function (dx)
			{
				if (dx)
				{
					[].forEach.call(t.rows, function (r) { if (r.cells[i]) r.cells[i].style.width = Math.max(4, w + dx) + 'px'; });
					changed();
				}
				updateResizeRect(t);
			});
		});
}
