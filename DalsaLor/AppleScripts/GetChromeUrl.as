-- DalsaLor: the URL of the active tab of Google Chrome's front window.
tell application "Google Chrome" to return URL of active tab of front window
