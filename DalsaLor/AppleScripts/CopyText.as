-- DalsaLor: copy the selection of the application in front and return it (the text on the clipboard).
tell application "System Events" to keystroke "c" using command down
delay 0.3
try
	return the clipboard as text
on error
	return ""
end try
