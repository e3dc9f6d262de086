/*
 * A callback that opens a titled web window at a URL with cookies.
 */
using System;
using System.Collections.Generic;

namespace Talrovik.Desktop.Features.Share;

public delegate void ShareWebWindowPresenter(string title, Uri url, IReadOnlyDictionary<string, string> cookies);
