using System.Collections.Generic;
using Newtonsoft.Json;

namespace VelsaLia.UI
{
    /// <summary>
    /// What the designer's preview asks of the project context: one preview generation at a time,
    /// and requests to the page, whose log box shows the generator's trace.
    /// </summary>
    public partial class ProjectContext
    {
        private ProjectRequest _request;
        private List<ProjectRequest> _requests = new List<ProjectRequest>();

        /// <summary>
        /// Set while the preview's child generation and its server start run.
        /// </summary>
        public bool PreviewGenerationIsInProgress { get; set; }

        /// <summary>
        /// The log box is the page's: it is asked to show it.
        /// </summary>
        public void ShowLogBox()
        {
            CreateRequest("ShowLogBox");
            SendRequest();
        }

        public void CreateRequest(string name)
        {
            _request = new ProjectRequest(name);
        }

        /// <summary>
        /// Hands the request created last to the page, which takes it with TakeRequests. The log
        /// box shows the trace kept here, so "ClearLog" empties it.
        /// </summary>
        public void SendRequest()
        {
            if (_request.Name == "ClearLog")
            {
                lock (_log)
                {
                    _log.Length = 0;
                }
            }
            lock (_requests)
            {
                _requests.Add(_request);
            }
            _request = null;
        }

        /// <summary>
        /// The page's call: the requests sent since its last call, as a JSON array of their names
        /// and arguments.
        /// </summary>
        public string TakeRequests()
        {
            lock (_requests)
            {
                List<object> requests = new List<object>();
                foreach (ProjectRequest request in _requests)
                {
                    requests.Add(new { name = request.Name, arguments = request.Arguments });
                }
                _requests.Clear();
                return JsonConvert.SerializeObject(requests);
            }
        }
    }
}
