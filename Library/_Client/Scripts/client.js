// Client script, written into the Client\Scripts folder at the main window's start.
var clientTheme = 'Light_Gray';
