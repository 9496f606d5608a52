/* Stand-in for the bank card terminal's native library payCEB.dll (a device that can't be had here).
 * It behaves as a terminal attached to COM1, or to the port that PAYCEB_PORT names: it approves
 * payments with a new rrn and authorisation code, and cancels or refunds what it approved.
 * Sums are minor units; strings are ANSI. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define NO_ANSWER -1
#define ERR_PORT 1
#define ERR_DECLINED 2
#define ERR_NOT_FOUND 3
#define ERR_SUM 4

struct payment { char rrn[13]; int sum; int reversed; };

static struct payment *payments;
static size_t payment_count;
static unsigned long long last_rrn;
static int port_open;
static char log_path[260];
static int log_level, show_dialog, timeout_s;

int Open(const char *nameport) {
    const char *port = getenv("PAYCEB_PORT");
    if (port == NULL || *port == '\0') port = "COM1";
    port_open = nameport != NULL && strcmp(nameport, port) == 0;
    return port_open ? 0 : ERR_PORT;
}

void Close(void) { port_open = 0; }

/* rrn and ca are 100-byte buffers. */
int Pay(int sum, char *rrn, char *ca) {
    struct payment *grown;
    if (!port_open) return NO_ANSWER;
    if (sum <= 0) return ERR_DECLINED;
    grown = realloc(payments, (payment_count + 1) * sizeof *payments);
    if (grown == NULL) return ERR_DECLINED;
    payments = grown;
    if (last_rrn == 0) last_rrn = (unsigned long long)time(NULL) % 1000000ULL * 1000000ULL;
    last_rrn = (last_rrn + 1) % 1000000000000ULL;
    snprintf(payments[payment_count].rrn, sizeof payments->rrn, "%012llu", last_rrn);
    payments[payment_count].sum = sum;
    payments[payment_count].reversed = 0;
    snprintf(rrn, 100, "%s", payments[payment_count].rrn);
    snprintf(ca, 100, "%06llu", last_rrn * 48271ULL % 1000000ULL);
    payment_count++;
    return 0;
}

/* A cancel or refund of an approved payment, at most its sum, once. The buffers are left as they are. */
static int reverse(int sum, const char *rrn) {
    size_t i;
    if (!port_open) return NO_ANSWER;
    for (i = 0; rrn != NULL && i < payment_count; i++) {
        if (payments[i].reversed || strcmp(payments[i].rrn, rrn) != 0) continue;
        if (sum > payments[i].sum) return ERR_SUM;
        payments[i].reversed = 1;
        return 0;
    }
    return ERR_NOT_FOUND;
}

int Cancel(int sum, char *rrn, char *ca) { (void)ca; return reverse(sum, rrn); }

int Return(int sum, char *rrn, char *ca) { (void)ca; return reverse(sum, rrn); }

/* errstr is a 100-byte buffer. */
void ErrStr(int errcode, char *errstr) {
    switch (errcode) {
    case 0: snprintf(errstr, 100, "Approved"); break;
    case NO_ANSWER: snprintf(errstr, 100, "No answer from the terminal"); break;
    case ERR_PORT: snprintf(errstr, 100, "The terminal is not on this port"); break;
    case ERR_DECLINED: snprintf(errstr, 100, "Declined"); break;
    case ERR_NOT_FOUND: snprintf(errstr, 100, "Transaction not found or already reversed"); break;
    case ERR_SUM: snprintf(errstr, 100, "Sum exceeds the approved sum"); break;
    default: snprintf(errstr, 100, "Unknown error %d", errcode); break;
    }
}

void SetParams(const char *pathlog, int loglevel, int showdialog, int timeout) {
    snprintf(log_path, sizeof log_path, "%s", pathlog != NULL ? pathlog : "");
    log_level = loglevel;
    show_dialog = showdialog;
    timeout_s = timeout;
}
