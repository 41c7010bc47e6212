/* 替身：交通银行刷卡终端客户端 BlueComClient.dll（APOSBankTrans），不连接真实终端，按请求记账应答；
   发出的凭证号记在系统临时目录（TMPDIR，否则 /tmp）的流水文件中，每行一笔，收银程序重启后仍可撤销。 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

/* 从 JSON 中读取 "name":"value" 的字符串值 */
static void field(const char *json, const char *name, char *out, size_t size)
{
    char key[64];
    const char *p;
    size_t n = 0;

    out[0] = '\0';
    snprintf(key, sizeof(key), "\"%s\":\"", name);
    p = strstr(json, key);
    if (p == NULL)
        return;
    p += strlen(key);
    while (*p != '\0' && *p != '"' && n + 1 < size)
        out[n++] = *p++;
    out[n] = '\0';
}

static FILE *openJournal(const char *mode)
{
    char path[512];
    const char *dir = getenv("TMPDIR");

    snprintf(path, sizeof(path), "%s/BlueComClient.journal", dir != NULL && dir[0] != '\0' ? dir : "/tmp");
    return fopen(path, mode);
}

/* 读流水：返回最后一笔凭证号，wanted 在其中时 *found 置 1 */
static int readJournal(const char *wanted, int *found)
{
    char line[32];
    int last = 0;
    FILE *f = openJournal("r");

    *found = 0;
    if (f == NULL)
        return 0;
    while (fgets(line, sizeof(line), f) != NULL)
    {
        line[strcspn(line, "\r\n")] = '\0';
        last = atoi(line);
        if (strcmp(line, wanted) == 0)
            *found = 1;
    }
    fclose(f);
    return last;
}

static int refuse(char *output, const char *code, const char *reason)
{
    sprintf(output, "{\"resultCode\":\"%s\",\"reason\":\"%s\"}", code, reason);
    return 1;
}

int APOSBankTrans(const char *input, char *output)
{
    char transId[8], amount[16], oldTrace[16];
    char *wanted = oldTrace;
    size_t n;
    int trace, found;
    FILE *f;

    field(input, "transId", transId, sizeof(transId));
    field(input, "amount", amount, sizeof(amount));
    field(input, "oldTrace", oldTrace, sizeof(oldTrace));
    while (*wanted == ' ')
        wanted++;
    n = strlen(wanted);
    while (n > 0 && wanted[n - 1] == ' ')
        wanted[--n] = '\0';
    trace = readJournal(wanted, &found) + 1;

    if (strcmp(transId, "00") == 0)
    {
        if (atol(amount) == 0)
            return refuse(output, "13", "金额为零");
    }
    else if (strcmp(transId, "01") == 0)
    {
        if (!found)
            return refuse(output, "25", "原交易不存在");
    }
    else
    {
        return refuse(output, "40", "交易类型不支持");
    }

    f = openJournal("a");
    if (f != NULL)
    {
        fprintf(f, "%06d\n", trace);
        fclose(f);
    }

    sprintf(output,
            "{\"resultCode\":\"00\",\"reason\":\"交易成功\",\"amount\":\"%s\",\"cardNo\":\"622262******%04d\","
            "\"cardIssue\":\"0301\",\"trace\":\"%06d\",\"refNo\":\"%06ld%06d\"}",
            amount, rand() % 10000, trace, (long)(time(NULL) % 1000000), trace);
    return 0;
}
