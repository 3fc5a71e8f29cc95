/* Stand-in for the emailrelay SMTP relay, which no registry serves. It takes the options that
   EmailRelayProcess.ConstructArgs passes, checks the spool folder and the login file, listens on
   127.0.0.1 at --port and stays running until it is ended. It speaks no SMTP and never runs the
   filter. */
#include <arpa/inet.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

static int fail(const char *what, const char *arg)
{
    fprintf(stderr, "emailrelay: %s %s\n", what, arg ? arg : "");
    return 1;
}

int main(int argc, char **argv)
{
    const char *upstream = NULL, *auth = NULL, *port = NULL, *spool = NULL, *filter = NULL;
    char user[256] = "none", password[256];
    struct stat st;
    for (int i = 1; i < argc; i++)
    {
        const char **value = !strcmp(argv[i], "--as-proxy") ? &upstream
            : !strcmp(argv[i], "--client-auth") ? &auth
            : !strcmp(argv[i], "--port") ? &port
            : !strcmp(argv[i], "--spool-dir") ? &spool
            : !strcmp(argv[i], "--filter") ? &filter : NULL;
        if (value && i + 1 < argc)
            *value = argv[++i];
        else if (value)
            return fail("missing value for", argv[i]);
        else if (strcmp(argv[i], "--hidden") && strcmp(argv[i], "--no-daemon"))
            return fail("unknown option", argv[i]);
    }
    if (!upstream || !port)
        return fail("--as-proxy and --port are required", NULL);
    if (!spool || stat(spool, &st) || !S_ISDIR(st.st_mode))
        return fail("no spool folder:", spool);
    if (auth)
    {
        FILE *file = fopen(auth, "r");
        if (!file || fscanf(file, "LOGIN client %255s %255s", user, password) != 2)
            return fail("no login in", auth);
        fclose(file);
    }

    struct sockaddr_in address = { .sin_family = AF_INET, .sin_port = htons(atoi(port)) };
    address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    int server = socket(AF_INET, SOCK_STREAM, 0);
    if (bind(server, (struct sockaddr *)&address, sizeof address) || listen(server, 5))
        return fail("cannot listen on port", port);

    printf("emailrelay: port %s, upstream %s, spool %s, filter %s, client login %s\n",
        port, upstream, spool, filter ? filter : "none", user);
    fflush(stdout);
    for (;;)
        pause();
}
