/*
 * Stand-in for the USB NFC reader's native library (Library/OUR_MIFARE.dll) that NdefDataHelpers
 * calls, with one NTAG215 tag always on it: there is no reader here. The tag is held in memory,
 * a 7-byte serial and 135 pages of 4 bytes; piccreadex_ntag reads back what was written.
 * Every function returns 0 on success.
 */
#include <stdint.h>
#include <string.h>

#define PAGES 135
#define PAGE_SIZE 4
#define ERROR_PAGE 14

#define BLOCK0_EN 0x01
#define BLOCK1_EN 0x02
#define BLOCK2_EN 0x04

static const uint8_t serial_number[7] = { 0x04, 0x5A, 0x3C, 0x12, 0x6B, 0x80, 0x21 };
static uint8_t pages[PAGES][PAGE_SIZE];

static void copy_serial(uint8_t *serial)
{
    if (serial)
        memcpy(serial, serial_number, sizeof serial_number);
}

static uint8_t write_pages(int blockadd, int blocksize, const uint8_t *data)
{
    if (blockadd + blocksize > PAGES)
        return ERROR_PAGE;
    memcpy(pages[blockadd], data, (size_t)blocksize * PAGE_SIZE);
    return 0;
}

uint8_t pcdbeep(uint32_t xms)
{
    (void)xms;
    return 0;
}

uint8_t piccrequest_ul(uint8_t *serial)
{
    copy_serial(serial);
    return 0;
}

/* Puts the config data onto the configuration pages that the control word enables. */
uint8_t piccinit_ntag(uint8_t ctrlword, uint8_t *serial, uint8_t *picckey, uint8_t *piccdata)
{
    (void)picckey;
    copy_serial(serial);
    if (ctrlword & BLOCK0_EN)
        write_pages(0x83, 1, piccdata);
    if (ctrlword & BLOCK1_EN)
        write_pages(0x84, 1, piccdata + 4);
    if (ctrlword & BLOCK2_EN)
        write_pages(0x85, 2, piccdata + 8);
    return 0;
}

uint8_t piccwriteex_ntag(uint8_t ctrlword, uint8_t *serial, uint8_t *picckey, uint8_t blockadd, uint8_t blocksize, uint8_t *piccdata)
{
    (void)ctrlword;
    (void)picckey;
    copy_serial(serial);
    return write_pages(blockadd, blocksize, piccdata);
}

uint8_t piccreadex_ntag(uint8_t ctrlword, uint8_t *serial, uint8_t *picckey, uint8_t blockadd, uint8_t blocksize, uint8_t *piccdata)
{
    (void)ctrlword;
    (void)picckey;
    copy_serial(serial);
    if (blockadd + blocksize > PAGES)
        return ERROR_PAGE;
    memcpy(piccdata, pages[blockadd], (size_t)blocksize * PAGE_SIZE);
    return 0;
}

uint8_t piccwrite_ul(uint8_t blockadd, uint8_t *piccdata)
{
    return write_pages(blockadd, 1, piccdata);
}

/* Sets the lock bytes: bytes 2 and 3 of the data go into bytes 2 and 3 of page 2. */
uint8_t picclock_ntag(uint8_t locktype, uint8_t *mypicclockdata)
{
    (void)locktype;
    pages[2][2] = mypicclockdata[2];
    pages[2][3] = mypicclockdata[3];
    return 0;
}
