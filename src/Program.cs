// Runs the helper application until its RunAsync task completes.
await new TorroNo.SipHelperApp().RunAsync();
