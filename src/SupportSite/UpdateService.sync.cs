/*
 * Points the update service client at the endpoint held in application settings and manages its
 * default credentials. For a localhost endpoint on port 1024 or above, the constructor turns
 * default credentials on but marks them as not chosen by the caller. Setting UseDefaultCredentials
 * marks them as chosen by the caller.
 */
using System.Windows.Forms;
namespace VelsaLia.SupportSite {
    public partial class Updates {
        public Updates(): base() {
            this.Url = global::VelsaLia.Properties.Settings.Default.VelsaLia_SupportSite_Updates;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        public new string Url {
            get {
                return base.Url;
            }
            set {
                // Credentials are turned off only if they were turned on automatically, and only
                // when the Url moves from a local endpoint to a non-local one.
                if (((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
    }
}
