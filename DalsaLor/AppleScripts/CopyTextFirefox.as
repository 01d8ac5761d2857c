-- DalsaLor: copy the selection of the Firefox page in front and return it (the text on the clipboard).
tell application "Firefox" to activate
delay 0.2
tell application "System Events" to keystroke "c" using command down
delay 0.3
try
	return the clipboard as text
on error
	return ""
end try
