using System.Collections.Generic;

namespace VelsaLia.UI
{
    /// <summary>
    /// What the designer's business rules ask of the project context: requests to the designer
    /// page and the state of a preview.
    /// </summary>
    public partial class ProjectContext
    {
        private ProjectRequest _request;
        private Queue<ProjectRequest> _requests = new Queue<ProjectRequest>();

        /// <summary>
        /// A preview of a data controller is being generated.
        /// </summary>
        public bool PreviewGenerationIsInProgress { get; set; }

        /// <summary>
        /// Requests sent to the designer page, which takes them in order.
        /// </summary>
        public Queue<ProjectRequest> Requests
        {
            get { return _requests; }
        }

        public void CreateRequest(string name)
        {
            _request = new ProjectRequest(name);
        }

        public void SendRequest()
        {
            lock (_requests)
            {
                _requests.Enqueue(_request);
            }
            _request = null;
        }

        public void ShowLogBox()
        {
            CreateRequest("ShowLogBox");
            SendRequest();
        }
    }
}
