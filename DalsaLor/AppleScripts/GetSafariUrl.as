-- DalsaLor: the URL of Safari's front document.
tell application "Safari" to return URL of front document
