// Editor page script, part 3 of 3: the selected image, its size and its resize rectangle.

var selectedElm = null, resetResizeRectOnSelectionChange = false;

// The image that the selection holds exactly, or null.
function heldImage()
{
	var r = selRange(), n = r && r.startContainer.childNodes[r.startOffset];
	return n && n.tagName == 'IMG' && r.endContainer == r.startContainer && r.endOffset == r.startOffset + 1 ? n : null;
}

function getImage()
{
	return selectedElm && selectedElm.tagName == 'IMG' && selectedElm.isConnected ? selectedElm : heldImage();
}

// A click on an image selects it.
function imageClick(e)
{
	var r = document.createRange();
	if (e.target.tagName == 'IMG')
	{
		selectedElm = e.target;
		r.selectNode(selectedElm);
		setRange(r);
		updateResizeRect(selectedElm);
	}
}

// -1, -1: natural size. Else fits w × h, keeping the ratio unless keep is false; a smaller image keeps its size unless enlarge.
function setImageSize(img, w, h, keep, enlarge)
{
	var nw = img.naturalWidth, nh = img.naturalHeight, s;
	if (w < 0 && h < 0)
	{
		img.removeAttribute('width');
		img.removeAttribute('height');
	}
	else
	{
		if (keep !== false && nw && nh)
		{
			s = Math.min(w / nw, h / nh);
			if (!enlarge)
				s = Math.min(s, 1);
			w = Math.round(nw * s);
			h = Math.round(nh * s);
		}
		else if (!enlarge && nw && nw <= w && nh <= h)
		{
			w = nw;
			h = nh;
		}
		img.width = w;
		img.height = h;
	}
	updateResizeRect(img);
	changed();
}

// Redraws the UI for an image (rectangle and corner handle) or a table (column bars); null clears it.
function updateResizeRect(el)
{
	clearBars();
	if (el && el.isConnected)
	{
		if (el.tagName == 'IMG')
			imageRect(el);
		else if (el.tagName == 'TABLE')
			tableBars(el);
	}
}

function imageRect(img)
{
	var f = newBar('border:1px dashed #333;pointer-events:none'), b = newBar('background:#333;cursor:nwse-resize'), w = img.width, h = img.height;
	function show()
	{
		var r = img.getBoundingClientRect();
		placeBar(f, r.left - 1, r.top - 1, r.width, r.height);
		placeBar(b, r.right - 4, r.bottom - 4, 8, 8);
	}
	show();
	// Dragging the corner resizes the image, keeping its ratio.
	dragBar(b, function (dx)
	{
		b.classList.add('resize_bar_dragging');
		img.width = Math.max(8, w + dx);
		img.height = Math.round(img.width * h / w);
		show();
	}, function (dx)
	{
		if (dx)
			changed();
	});
}
