// Placeholder for the Ext JS base script of the browser client, which is not part of this project. The main page
// checks that this file exists before it renders the file manager.
