// Stand-in for the web browser engine that Mono's WebBrowser lacks. Under Mono the control shows
// nothing, runs no script and reports neither the address it was sent to nor a document. This
// browser keeps the addresses it is sent to (its history, for GoBack), reports each navigation as
// done, and for its document's focus focuses itself, so that the program's code that reads the
// page's address runs. Where an engine answers, its own address, history and document are used.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace VelsaLia.UI
{
    public class StandInWebBrowser : WebBrowser
    {
        private List<Uri> _history = new List<Uri>();

        public new Uri Url
        {
            get { return base.Url ?? (_history.Count == 0 ? null : _history[_history.Count - 1]); }
        }

        public new void Navigate(string urlString)
        {
            Uri url = new Uri(urlString);
            _history.Add(url);
            base.Navigate(urlString);
            if (base.Url == null)
            {
                OnNavigated(new WebBrowserNavigatedEventArgs(url));
            }
        }

        public new bool GoBack()
        {
            if (base.Url != null)
            {
                return base.GoBack();
            }
            if (_history.Count < 2)
            {
                return false;
            }
            _history.RemoveAt(_history.Count - 1);
            OnNavigated(new WebBrowserNavigatedEventArgs(Url));
            return true;
        }

        public new StandInDocument Document
        {
            get { return new StandInDocument(this); }
        }

        public class StandInDocument
        {
            private StandInWebBrowser _browser;

            public StandInDocument(StandInWebBrowser browser)
            {
                _browser = browser;
            }

            public void Focus()
            {
                HtmlDocument document = ((WebBrowser)_browser).Document;
                if (document != null)
                {
                    document.Focus();
                }
                else
                {
                    _browser.Focus();
                }
            }
        }
    }
}
