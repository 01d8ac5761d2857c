-- DalsaLor: the application in front and the title of its front window, as {processName, windowTitle}.
tell application "System Events"
	set frontApp to first application process whose frontmost is true
	set processName to name of frontApp
	set windowTitle to ""
	tell frontApp
		if (count of windows) > 0 then set windowTitle to value of attribute "AXTitle" of front window
	end tell
end tell
return {processName, windowTitle}
