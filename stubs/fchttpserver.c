/* Stand-in for the product's HTTP server, fchttpserver.exe: it runs until it is stopped. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
