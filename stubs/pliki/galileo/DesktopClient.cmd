@rem Stand-in installer served by the stub server: it only reports that it ran.
@echo DesktopClient installer ran.
