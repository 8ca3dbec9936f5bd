/* The DCutService program: runs DCutService.exe in Mono, embedded in a program of that name.
   Mono names another process after its executable file, and ServiceProxy.IsLocalDcutServiceRunning
   looks for a process named DCutService. Started from the install folder. */
#include <mono/jit/jit.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/mono-config.h>

int main(int argc, char *argv[])
{
    mono_config_parse(NULL);
    MonoDomain *domain = mono_jit_init("DCutService.exe");
    mono_domain_set_config(domain, ".", "DCutService.exe.config");
    MonoAssembly *assembly = mono_domain_assembly_open(domain, "DCutService.exe");
    if (!assembly) return -1;
    argv[0] = "DCutService.exe";
    int result = mono_jit_exec(domain, assembly, argc, argv);
    mono_jit_cleanup(domain);
    return result;
}
