# Builds the three parts, the stand-ins in stubs/, the tests and the example into build/.
BUILD := build
PACKAGES = $(shell dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
XUNIT = $(PACKAGES)xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
XVFB := xvfb-run -a -s "-screen 0 1024x768x24"
NATIVE := $(BUILD)/libuser32.so $(BUILD)/libCpcpLib.so

.PHONY: all test example clean

all: $(NATIVE)
	dotnet build tests/Tests.csproj -nologo -v quiet

$(BUILD)/libuser32.so: stubs/user32/user32.c
	mkdir -p $(BUILD)
	gcc -O2 -Wall -shared -fPIC -o $@ $<

$(BUILD)/libCpcpLib.so: stubs/CpcpLib/CpcpLib.c
	mkdir -p $(BUILD)
	gcc -O2 -Wall -shared -fPIC -o $@ $< -lpthread

test: all
	cd $(BUILD) && $(XVFB) mono $(XUNIT) Tests.dll -noshadow -parallel none $(XUNIT_ARGS)

example: $(NATIVE)
	dotnet build example/Example.csproj -nologo -v quiet
	$(if $(filter pensoft,$(ARGS)),mono $(BUILD)/SharpPen.exe --install)
	$(XVFB) mono $(BUILD)/Example.exe $(ARGS)

clean:
	rm -rf $(BUILD) */obj */*/obj
