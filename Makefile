# Builds the guard and the two stand-ins of stubs/ into out/, the guard's installed layout.
all:
	dotnet build src -c Release -o out
	gcc -shared -fPIC -Wall -o out/libuser32.so stubs/user32.c -lX11
	gcc -Wall -o out/Radon.exe stubs/Radon.c -lX11
	cp stubs/Radon.windows out/

test: all
	bash tests/run

# Starts the guard beside the stand-in, on a new Xvfb when there is no display.
run: all
	cd out && if [ -n "$$DISPLAY" ]; then mono RadonTimerWindowGuard.exe; \
	else xvfb-run -a mono RadonTimerWindowGuard.exe; fi

.PHONY: all test run
