@rem Stand-in installer served by the stub server: it only reports that it ran.
@echo Main installer ran.
