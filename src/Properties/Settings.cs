/*
 * Gives the settings class a public constructor plus two handlers, for a setting changing and for
 * saving, whose bodies are empty.
 */
namespace VelsaLia.Properties { 
    
    
    internal sealed partial class Settings {
        
        public Settings() {
        }
        
        private void SettingChangingEventHandler(object sender, global::System.Configuration.SettingChangingEventArgs e) {
        }
        
        private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e) {
        }
    }
}
