#!/bin/sh
# STAND-IN for the WebView2 runtime's installer. Here the app's WebView2 is the stand-in in
# stubs/WebView2, always inside AllaLia.exe, so this only records the runtime as installed where
# setup looks for it: the pv value of its EdgeUpdate client key under HKCU, in Mono's registry.
exec csharp -e 'Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}", "pv", "1.0.2903.40");'
