/* 替身：交通银行刷卡终端客户端 BlueComClient.dll（APOSBankTrans），不连接真实终端，按请求在本进程内记账应答。 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MAX_TRACES 1024

static int lastTrace = 0;
static int issued[MAX_TRACES];
static int issuedCount = 0;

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

static int wasIssued(int trace)
{
    int i;
    for (i = 0; i < issuedCount; i++)
        if (issued[i] == trace)
            return 1;
    return 0;
}

static int refuse(char *output, const char *code, const char *reason)
{
    sprintf(output, "{\"resultCode\":\"%s\",\"reason\":\"%s\"}", code, reason);
    return 1;
}

int APOSBankTrans(const char *input, char *output)
{
    char transId[8], amount[16], oldTrace[16];
    int trace;

    field(input, "transId", transId, sizeof(transId));
    field(input, "amount", amount, sizeof(amount));
    field(input, "oldTrace", oldTrace, sizeof(oldTrace));

    if (strcmp(transId, "00") == 0)
    {
        if (atol(amount) == 0)
            return refuse(output, "13", "金额为零");
    }
    else if (strcmp(transId, "01") == 0)
    {
        if (!wasIssued(atoi(oldTrace)))
            return refuse(output, "25", "原交易不存在");
    }
    else
    {
        return refuse(output, "40", "交易类型不支持");
    }

    trace = ++lastTrace;
    if (issuedCount < MAX_TRACES)
        issued[issuedCount++] = trace;

    sprintf(output,
            "{\"resultCode\":\"00\",\"reason\":\"交易成功\",\"amount\":\"%s\",\"cardNo\":\"622262******%04d\","
            "\"cardIssue\":\"0301\",\"trace\":\"%06d\",\"refNo\":\"%06ld%06d\"}",
            amount, rand() % 10000, trace, (long)(time(NULL) % 1000000), trace);
    return 0;
}
