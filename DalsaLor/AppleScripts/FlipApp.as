-- DalsaLor: flip back to the application that was in front before DalsaLor (a quick Cmd-Tab).
tell application "System Events"
	key down command
	keystroke tab
	key up command
end tell
delay 0.3
