-- DalsaLor: the URL of the Firefox page in front (Firefox has no AppleScript dictionary: select the
-- address bar, copy it, leave it, and return the clipboard).
tell application "Firefox" to activate
delay 0.2
tell application "System Events"
	keystroke "l" using command down
	keystroke "c" using command down
	key code 53 -- escape
end tell
delay 0.3
try
	return the clipboard as text
on error
	return ""
end try
