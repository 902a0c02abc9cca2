/*
 * Stand-in for winscard.dll, the PC/SC smart-card service, with one reader and the card in it.
 * It is not a real PC/SC service: no device is behind it. It exports the calls that
 * Galvira.SmartCard.PcSc.NativeMethods declares, with the Windows ABI (32-bit DWORD and LONG,
 * pointer-size handles), and does what a reader and a card do from a plain-text card file.
 *
 *   WINSCARD_READER  the reader's name (default "Galvira Virtual Reader 0"; empty: no reader)
 *   WINSCARD_CARD    the card file; the card is in the reader while the file exists
 *
 * Card file, one item a line ('#' starts a comment, hex without spaces):
 *   atr <hex>                       protocol T0|T1
 *   df <name> <fci>                 an application or directory; the record and gpo lines that
 *   record <sfi> <number> <data>      follow it belong to it
 *   gpo <answer to GET PROCESSING OPTIONS>
 *   data <tag> <value>              a GET DATA object
 *   ef <fid> binary|record <data>   an elementary file (its SFI is fid & 1F); each record line
 *                                     adds one record
 *   pin <bytes VERIFY must carry> <tries>
 *   pad <digits> [<new digits>]     a PIN pad, and the digits typed on it
 *   uid <hex>                       a contactless storage card: its UID,
 *   key <sector> <key A> <key B>      its sector keys (default FFFFFFFFFFFF),
 *   block <n> <16 bytes>              its blocks (others read as zeros),
 *   value <block> <counter>           its value blocks
 * Changes (blocks, keys, counters, tries) last while the program runs.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint32_t DWORD;
typedef intptr_t HANDLE;

#define S_OK                     0x00000000u
#define E_INVALID_HANDLE         0x80100003u
#define E_INSUFFICIENT_BUFFER    0x80100008u
#define E_UNKNOWN_READER         0x80100009u
#define E_TIMEOUT                0x8010000Au
#define E_SHARING_VIOLATION      0x8010000Bu
#define E_NO_SMARTCARD           0x8010000Cu
#define E_PROTO_MISMATCH         0x8010000Fu
#define E_INVALID_VALUE          0x80100011u
#define E_UNSUPPORTED_FEATURE    0x80100022u
#define E_NO_READERS_AVAILABLE   0x8010002Eu
#define W_REMOVED_CARD           0x80100069u
#define ERROR_NOT_SUPPORTED      50u

#define STATE_CHANGED 0x0002u
#define STATE_UNKNOWN 0x0004u
#define STATE_EMPTY   0x0010u
#define STATE_PRESENT 0x0020u
#define STATE_INUSE   0x0100u

#define MAXDATA 1024
typedef struct { int len; uint8_t b[MAXDATA]; } Bytes;
typedef struct { int owner, sfi, num, ef; Bytes data; } Record;
typedef struct { Bytes name, fci, gpo; int hasGpo; } Df;
typedef struct { int fid, isRecord; Bytes data; } Ef;
typedef struct { int tag; Bytes value; } DataObject;

/* the card as loaded from its file, with what changes while it runs */
static struct {
	char path[1024]; ino_t ino; struct timespec mtime; long gen;
	Bytes atr; int protocol;
	Df dfs[16]; int nDfs; Record recs[128]; int nRecs; Ef efs[16]; int nEfs;
	DataObject dos[16]; int nDos;
	Bytes pin; int tries, maxTries;
	char pad[2][32]; int hasPad;
	Bytes uid; uint8_t keys[64][2][6]; int hasKeys[64]; uint8_t blocks[256][16]; int isValue[256]; int32_t values[256];
	int curDf, curEf, authSector; Bytes pending;
} card;

static uint8_t readerKeys[32][6];
static int readerKeyLoaded[32];

typedef struct { int used, exclusive; long gen; DWORD protocol; } Handle;
static Handle handles[16];

/* the PIN pad's pending entry: the START structure and the keys still to report */
static struct { int active, modify; Bytes structure; char keys[128]; int nKeys, next; } entry;

static const char *ReaderName(void)
{
	const char *s = getenv("WINSCARD_READER");
	return s ? s : "Galvira Virtual Reader 0";
}

static int Hex(const char *s, Bytes *out)
{
	out->len = 0;
	for (; s[0] && s[1] && out->len < MAXDATA; s += 2) {
		unsigned v;
		if (sscanf(s, "%2x", &v) != 1) return 0;
		out->b[out->len++] = (uint8_t) v;
	}
	return 1;
}

static void LoadCard(const char *path, struct stat *st)
{
	FILE *f = fopen(path, "r");
	char line[4096];
	long gen = card.gen;
	memset(&card, 0, sizeof card);
	card.gen = gen + 1;
	snprintf(card.path, sizeof card.path, "%s", path);
	card.ino = st->st_ino; card.mtime = st->st_mtim;
	card.protocol = 2; card.curDf = -1; card.curEf = -1; card.authSector = -1;
	if (!f) return;
	while (fgets(line, sizeof line, f)) {
		char *t[5] = {0}; int n = 0;
		char *hash = strchr(line, '#');
		if (hash) *hash = 0;
		for (char *p = strtok(line, " \t\r\n"); p && n < 5; p = strtok(NULL, " \t\r\n")) t[n++] = p;
		if (n < 2) continue;
		if (!strcmp(t[0], "atr")) Hex(t[1], &card.atr);
		else if (!strcmp(t[0], "protocol")) card.protocol = strcmp(t[1], "T0") ? 2 : 1;
		else if (!strcmp(t[0], "df") && n >= 3 && card.nDfs < 16) {
			Df *d = &card.dfs[card.nDfs++];
			Hex(t[1], &d->name); Hex(t[2], &d->fci);
		}
		else if (!strcmp(t[0], "record") && n >= 4 && card.nRecs < 128) {
			Record *r = &card.recs[card.nRecs++];
			r->owner = card.nDfs - 1; r->sfi = atoi(t[1]); r->num = atoi(t[2]); r->ef = -1;
			Hex(t[3], &r->data);
		}
		else if (!strcmp(t[0], "gpo") && card.nDfs > 0) {
			Hex(t[1], &card.dfs[card.nDfs - 1].gpo); card.dfs[card.nDfs - 1].hasGpo = 1;
		}
		else if (!strcmp(t[0], "data") && n >= 3 && card.nDos < 16) {
			card.dos[card.nDos].tag = (int) strtol(t[1], NULL, 16);
			Hex(t[2], &card.dos[card.nDos++].value);
		}
		else if (!strcmp(t[0], "ef") && n >= 4) {
			int fid = (int) strtol(t[1], NULL, 16), i;
			for (i = 0; i < card.nEfs && card.efs[i].fid != fid; i++) ;
			if (i == card.nEfs && card.nEfs < 16) { card.efs[i].fid = fid; card.nEfs++; }
			if (i == 16) continue;
			card.efs[i].isRecord = !strcmp(t[2], "record");
			if (!card.efs[i].isRecord) Hex(t[3], &card.efs[i].data);
			else if (card.nRecs < 128) {
				Record *r = &card.recs[card.nRecs++];
				int num = 1;
				for (int k = 0; k < card.nRecs - 1; k++) if (card.recs[k].ef == i) num++;
				r->owner = -2; r->ef = i; r->num = num; r->sfi = fid & 0x1F;
				Hex(t[3], &r->data);
			}
		}
		else if (!strcmp(t[0], "pin") && n >= 3) {
			Hex(t[1], &card.pin); card.tries = card.maxTries = atoi(t[2]);
		}
		else if (!strcmp(t[0], "pad")) {
			card.hasPad = 1;
			snprintf(card.pad[0], 32, "%s", t[1]);
			snprintf(card.pad[1], 32, "%s", n >= 3 ? t[2] : t[1]);
		}
		else if (!strcmp(t[0], "uid")) Hex(t[1], &card.uid);
		else if (!strcmp(t[0], "key") && n >= 4) {
			int s = atoi(t[1]); Bytes a, b;
			if (s < 0 || s >= 64 || !Hex(t[2], &a) || !Hex(t[3], &b) || a.len != 6 || b.len != 6) continue;
			memcpy(card.keys[s][0], a.b, 6); memcpy(card.keys[s][1], b.b, 6); card.hasKeys[s] = 1;
		}
		else if (!strcmp(t[0], "block") && n >= 3) {
			int blk = atoi(t[1]); Bytes d;
			if (blk >= 0 && blk < 256 && Hex(t[2], &d)) memcpy(card.blocks[blk], d.b, d.len < 16 ? d.len : 16);
		}
		else if (!strcmp(t[0], "value") && n >= 3) {
			int blk = atoi(t[1]);
			if (blk >= 0 && blk < 256) { card.isValue[blk] = 1; card.values[blk] = atoi(t[2]); }
		}
	}
	fclose(f);
}

/* Is the card in the reader? Loads it anew when its file appeared or changed. */
static int CardPresent(void)
{
	const char *path = getenv("WINSCARD_CARD");
	struct stat st;
	if (!path || stat(path, &st) != 0) { card.path[0] = 0; return 0; }
	if (strcmp(path, card.path) || st.st_ino != card.ino || st.st_mtim.tv_sec != card.mtime.tv_sec || st.st_mtim.tv_nsec != card.mtime.tv_nsec)
		LoadCard(path, &st);
	return 1;
}

static Handle *GetHandle(HANDLE h)
{
	return (h >= 1 && h <= 16 && handles[h - 1].used) ? &handles[h - 1] : NULL;
}

/* the card behind a handle is still the one it was connected to */
static int CardValid(Handle *p)
{
	return CardPresent() && p->gen == card.gen;
}

/* why a handle's card cannot be reached: no card at all, or another card */
static DWORD Gone(void)
{
	return CardPresent() ? W_REMOVED_CARD : E_NO_SMARTCARD;
}

static void ResetCard(void)
{
	card.curDf = -1; card.curEf = -1; card.authSector = -1; card.pending.len = 0;
}

/* ---------------------------------------------------------------- the card */

static int Answer(uint8_t *out, const uint8_t *data, int len, int sw)
{
	if (len > 0) memcpy(out, data, len);
	out[len] = (uint8_t) (sw >> 8); out[len + 1] = (uint8_t) sw;
	return len + 2;
}

/* Response data of a command: T=0 hands out the data of a command carrying data through GET
 * RESPONSE (61xx), and answers a Le the data does not fit with 6Cxx; T=1 sends it at once. */
static int AnswerData(uint8_t *out, const uint8_t *data, int len, int lc, int le, int hasLe)
{
	if (card.protocol == 1) {
		if (lc > 0) {
			memcpy(card.pending.b, data, len); card.pending.len = len;
			return Answer(out, NULL, 0, 0x6100 | (len & 0xFF));
		}
		if (hasLe && le != len && !(le == 256 && len == 256))
			return Answer(out, NULL, 0, 0x6C00 | (len & 0xFF));
	}
	else if (hasLe && le < len)
		len = le;
	return Answer(out, data, len, 0x9000);
}

static int Sector(int block)
{
	return block < 128 ? block / 4 : 32 + (block - 128) / 16;
}

static int StorageCommand(const uint8_t *a, int lc, const uint8_t *d, int le, uint8_t *out)
{
	int block = (a[2] << 8) | a[3];
	switch (a[1]) {
	case 0xCA:
		return Answer(out, card.uid.b, card.uid.len, 0x9000);
	case 0x82:
		if (a[3] >= 32) return Answer(out, NULL, 0, 0x6982);
		if (lc != 6) return Answer(out, NULL, 0, 0x6984);
		memcpy(readerKeys[a[3]], d, 6); readerKeyLoaded[a[3]] = 1;
		return Answer(out, NULL, 0, 0x9000);
	case 0x86: {
		if (lc != 5 || d[0] != 0x01) return Answer(out, NULL, 0, 0x6A80);
		int blk = (d[1] << 8) | d[2], type = d[3], slot = d[4], s = Sector(blk);
		static const uint8_t transport[6] = {0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF};
		card.authSector = -1;
		if (blk > 255) return Answer(out, NULL, 0, 0x6A82);
		const uint8_t *key = card.hasKeys[s] ? card.keys[s][type == 0x61] : transport;
		if ((type != 0x60 && type != 0x61) || slot >= 32 || !readerKeyLoaded[slot] || memcmp(readerKeys[slot], key, 6))
			return Answer(out, NULL, 0, 0x6300);
		card.authSector = s;
		return Answer(out, NULL, 0, 0x9000);
	}
	case 0xB0: {
		uint8_t v[16];
		if (block > 255) return Answer(out, NULL, 0, 0x6A82);
		if (Sector(block) != card.authSector) return Answer(out, NULL, 0, 0x6982);
		memcpy(v, card.blocks[block], 16);
		if (card.isValue[block]) {   /* value block: value, ~value, value, address, ~address, ... */
			for (int i = 0; i < 4; i++) {
				v[i] = v[8 + i] = (uint8_t) (card.values[block] >> (8 * i));
				v[4 + i] = (uint8_t) ~v[i];
			}
			v[12] = v[14] = (uint8_t) block; v[13] = v[15] = (uint8_t) ~block;
		}
		return Answer(out, v, (le == 0 || le > 16) ? 16 : le, 0x9000);
	}
	case 0xD6:
		if (block > 255) return Answer(out, NULL, 0, 0x6A82);
		if (Sector(block) != card.authSector) return Answer(out, NULL, 0, 0x6982);
		if (lc != 16) return Answer(out, NULL, 0, 0x6700);
		memcpy(card.blocks[block], d, 16);
		/* a block written in value format (value, ~value, value, address, ~address, ...) is a value block */
		card.isValue[block] = 1;
		for (int i = 0; i < 4; i++)
			if (d[i] != d[8 + i] || (d[i] ^ d[4 + i]) != 0xFF) card.isValue[block] = 0;
		if (d[12] != d[14] || d[13] != d[15] || (d[12] ^ d[13]) != 0xFF) card.isValue[block] = 0;
		card.values[block] = (int32_t) (d[0] | (d[1] << 8) | (d[2] << 16) | ((uint32_t) d[3] << 24));
		return Answer(out, NULL, 0, 0x9000);
	case 0xC2: {   /* A1 08 80 01 <block> 81 04 <amount, little endian> */
		if (lc != 11 || d[0] != 0xA1 || d[2] != 0x80 || d[5] != 0x81) return Answer(out, NULL, 0, 0x6A80);
		int blk = d[4];
		int32_t amount = (int32_t) (d[7] | (d[8] << 8) | (d[9] << 16) | ((uint32_t) d[10] << 24));
		if (Sector(blk) != card.authSector) return Answer(out, NULL, 0, 0x6982);
		if (!card.isValue[blk]) return Answer(out, NULL, 0, 0x6981);
		if (amount < 0 || card.values[blk] < amount) return Answer(out, NULL, 0, 0x6985);
		card.values[blk] -= amount;
		return Answer(out, NULL, 0, 0x9000);
	}
	}
	return Answer(out, NULL, 0, 0x6D00);
}

static Record *FindRecord(int owner, int sfi, int ef, int num)
{
	for (int i = 0; i < card.nRecs; i++) {
		Record *r = &card.recs[i];
		if (r->num == num && (ef >= 0 ? r->ef == ef : (r->sfi == sfi && (r->ef >= 0 || r->owner == owner))))
			return r;
	}
	return NULL;
}

static int Verify(const uint8_t *d, int lc, uint8_t *out)
{
	if (card.pin.len == 0) return Answer(out, NULL, 0, 0x6A88);
	if (card.tries == 0) return Answer(out, NULL, 0, 0x6983);
	if (lc == 0) return Answer(out, NULL, 0, 0x63C0 | card.tries);
	if (lc == card.pin.len && !memcmp(d, card.pin.b, lc)) {
		card.tries = card.maxTries;
		return Answer(out, NULL, 0, 0x9000);
	}
	card.tries--;
	return Answer(out, NULL, 0, card.tries ? 0x63C0 | card.tries : 0x6983);
}

/* Runs one command APDU on the card and writes its response; returns the response length. */
static int CardCommand(const uint8_t *a, int n, uint8_t *out)
{
	int lc = 0, le = 0, hasLe = 0;
	const uint8_t *d = a + 5;
	if (n < 4) return Answer(out, NULL, 0, 0x6700);
	if (n == 5) { le = a[4] ? a[4] : 256; hasLe = 1; }
	else if (n > 5) {
		lc = a[4];
		if (lc == 0 || (n != 5 + lc && n != 6 + lc)) return Answer(out, NULL, 0, 0x6700);
		if (n == 6 + lc) { le = a[n - 1] ? a[n - 1] : 256; hasLe = 1; }
	}
	if (a[0] == 0xFF)
		return card.uid.len ? StorageCommand(a, lc, d, le, out) : Answer(out, NULL, 0, 0x6D00);
	if (card.uid.len)
		return Answer(out, NULL, 0, 0x6D00);
	if (a[1] != 0xC0) card.pending.len = 0;

	switch (a[1]) {
	case 0xC0: {   /* GET RESPONSE */
		int len = card.pending.len, want = hasLe ? le : 256;
		if (len == 0) return Answer(out, NULL, 0, 0x6985);
		if (want > len) return Answer(out, NULL, 0, 0x6C00 | (len & 0xFF));
		Answer(out, card.pending.b, want, want < len ? 0x6100 | ((len - want) & 0xFF) : 0x9000);
		memmove(card.pending.b, card.pending.b + want, len - want);
		card.pending.len = len - want;
		return want + 2;
	}
	case 0xA4:   /* SELECT */
		if (a[2] == 0x04) {
			for (int i = 0; i < card.nDfs; i++)
				if (card.dfs[i].name.len == lc && !memcmp(card.dfs[i].name.b, d, lc)) {
					card.curDf = i; card.curEf = -1;
					if ((a[3] & 0x0C) == 0x0C) return Answer(out, NULL, 0, 0x9000);
					return AnswerData(out, card.dfs[i].fci.b, card.dfs[i].fci.len, lc, le, hasLe);
				}
		}
		else if ((a[2] == 0x00 || a[2] == 0x02) && lc == 2) {
			int fid = (d[0] << 8) | d[1];
			if (fid == 0x3F00 && a[2] == 0x00) { card.curDf = -1; card.curEf = -1; return Answer(out, NULL, 0, 0x9000); }
			for (int i = 0; i < card.nEfs; i++)
				if (card.efs[i].fid == fid) { card.curEf = i; return Answer(out, NULL, 0, 0x9000); }
		}
		return Answer(out, NULL, 0, 0x6A82);
	case 0xB2: {   /* READ RECORD */
		Record *r;
		if ((a[3] & 0x07) != 0x04) return Answer(out, NULL, 0, 0x6A86);
		if ((a[3] >> 3) == 0) {
			if (card.curEf < 0) return Answer(out, NULL, 0, 0x6986);
			r = FindRecord(0, 0, card.curEf, a[2]);
		}
		else
			r = FindRecord(card.curDf, a[3] >> 3, -1, a[2]);
		if (!r) return Answer(out, NULL, 0, 0x6A83);
		return AnswerData(out, r->data.b, r->data.len, lc, le, hasLe);
	}
	case 0xDC: {   /* UPDATE RECORD */
		Record *r;
		if (a[3] != 0x04 || card.curEf < 0) return Answer(out, NULL, 0, 0x6986);
		if (!(r = FindRecord(0, 0, card.curEf, a[2]))) return Answer(out, NULL, 0, 0x6A83);
		memcpy(r->data.b, d, lc); r->data.len = lc;
		return Answer(out, NULL, 0, 0x9000);
	}
	case 0xB0: case 0xD6: case 0xD0: {   /* READ, UPDATE, WRITE BINARY */
		int off = ((a[2] & 0x7F) << 8) | a[3];
		if (a[2] & 0x80) {
			int i;
			for (i = 0; i < card.nEfs && (card.efs[i].fid & 0x1F) != (a[2] & 0x1F); i++) ;
			if (i == card.nEfs) return Answer(out, NULL, 0, 0x6A82);
			card.curEf = i; off = a[3];
		}
		if (card.curEf < 0 || card.efs[card.curEf].isRecord) return Answer(out, NULL, 0, 0x6986);
		Bytes *f = &card.efs[card.curEf].data;
		if (off > f->len) return Answer(out, NULL, 0, 0x6B00);
		if (a[1] == 0xB0) {
			int len = f->len - off;
			if (len > 256) len = 256;
			return AnswerData(out, f->b + off, len, lc, le, hasLe);
		}
		if (off + lc > f->len) return Answer(out, NULL, 0, 0x6700);
		memcpy(f->b + off, d, lc);
		return Answer(out, NULL, 0, 0x9000);
	}
	case 0xA8:   /* GET PROCESSING OPTIONS */
		if (card.curDf < 0 || !card.dfs[card.curDf].hasGpo) return Answer(out, NULL, 0, 0x6985);
		return AnswerData(out, card.dfs[card.curDf].gpo.b, card.dfs[card.curDf].gpo.len, lc, le, hasLe);
	case 0xCA: {   /* GET DATA */
		int tag = (a[2] << 8) | a[3];
		for (int i = 0; i < card.nDos; i++)
			if (card.dos[i].tag == tag) {
				uint8_t tlv[MAXDATA]; int k = 0, vl = card.dos[i].value.len;
				if (tag > 0xFF) tlv[k++] = a[2];
				tlv[k++] = a[3]; tlv[k++] = (uint8_t) vl;
				memcpy(tlv + k, card.dos[i].value.b, vl);
				return AnswerData(out, tlv, k + vl, lc, le, hasLe);
			}
		return Answer(out, NULL, 0, 0x6A88);
	}
	case 0x84: {   /* GET CHALLENGE */
		uint8_t r[256]; int len = (hasLe && le < 256) ? le : 8;
		FILE *f = fopen("/dev/urandom", "rb");
		if (!f || fread(r, 1, len, f) != (size_t) len) { if (f) fclose(f); return Answer(out, NULL, 0, 0x6F00); }
		fclose(f);
		return Answer(out, r, len, 0x9000);
	}
	case 0x20:   /* VERIFY */
		return Verify(d, lc, out);
	case 0x24:   /* CHANGE REFERENCE DATA: current PIN, then the new one */
		if (card.pin.len == 0) return Answer(out, NULL, 0, 0x6A88);
		if (lc != 2 * card.pin.len) return Answer(out, NULL, 0, 0x6700);
		{
			int len = Verify(d, card.pin.len, out);
			if (out[0] == 0x90) memcpy(card.pin.b, d + card.pin.len, card.pin.len);
			return len;
		}
	}
	return Answer(out, NULL, 0, 0x6D00);
}

/* ---------------------------------------------------------------- the PIN pad (PC/SC part 10) */

#define CTL(n) (0x310000u | ((3500u + (n)) << 2))
enum { VERIFY_PIN_START = 1, VERIFY_PIN_FINISH, MODIFY_PIN_START, MODIFY_PIN_FINISH, GET_KEY_PRESSED,
	IFD_PIN_PROPERTIES = 0x0A, ABORT = 0x0B };

/* Writes the digits into the APDU's data as bmFormatString, bmPINBlockString and bmPINLengthFormat say. */
static void PutPin(uint8_t *data, int base, const char *digits, uint8_t format, uint8_t block, uint8_t lengthFormat)
{
	int n = (int) strlen(digits), pos = (format >> 3) & 0x0F, bits = (block >> 4) & 0x0F;
	int bitPos = (format & 0x80) ? pos * 8 : pos;
	int max = ((format & 0x03) == 0x02 ? 1 : 2) * (block & 0x0F);   /* what the PIN block holds */
	uint8_t *p = data + base;
	if (max > 0 && n > max) n = max;
	if ((format & 0x03) == 0x02)
		for (int i = 0; i < n; i++) p[bitPos / 8 + i] = (uint8_t) digits[i];
	else
		for (int i = 0; i < n; i++) {
			int nib = bitPos / 4 + ((format & 0x04) ? (block & 0x0F) * 2 - n - bitPos / 4 : 0) + i;
			uint8_t v = (uint8_t) (digits[i] - '0');
			p[nib / 2] = (nib & 1) ? (uint8_t) ((p[nib / 2] & 0xF0) | v) : (uint8_t) ((p[nib / 2] & 0x0F) | (v << 4));
		}
	if (bits == 4) {   /* the PIN length in a nibble */
		int lp = lengthFormat & 0x0F;
		p[lp / 8] = (lp % 8) ? (uint8_t) ((p[lp / 8] & 0xF0) | n) : (uint8_t) ((p[lp / 8] & 0x0F) | (n << 4));
	}
}

static DWORD PadControl(DWORD code, const uint8_t *in, DWORD inLen, uint8_t *out, DWORD outSize, DWORD *returned)
{
	*returned = 0;
	if (code == 0x313520u) {   /* the feature request, SCardCtlCode(3400) */
		static const uint8_t tags[] = { VERIFY_PIN_START, VERIFY_PIN_FINISH, MODIFY_PIN_START, MODIFY_PIN_FINISH,
			GET_KEY_PRESSED, IFD_PIN_PROPERTIES, ABORT };
		if (!card.hasPad) return S_OK;
		for (unsigned i = 0; i < sizeof tags && *returned + 6 <= outSize; i++) {
			uint32_t c = CTL(tags[i]);
			uint8_t *e = out + *returned;
			e[0] = tags[i]; e[1] = 4; e[2] = (uint8_t) (c >> 24); e[3] = (uint8_t) (c >> 16); e[4] = (uint8_t) (c >> 8); e[5] = (uint8_t) c;
			*returned += 6;
		}
		return S_OK;
	}
	if (!card.hasPad) return ERROR_NOT_SUPPORTED;
	if (code == CTL(IFD_PIN_PROPERTIES)) {
		static const uint8_t props[4] = { 0x00, 0x00, 0x02, 0x00 };   /* no display, OK key, no TimeOut2 */
		memcpy(out, props, 4); *returned = 4;
		return S_OK;
	}
	if (code == CTL(VERIFY_PIN_START) || code == CTL(MODIFY_PIN_START)) {
		int modify = code == CTL(MODIFY_PIN_START);
		if (inLen > MAXDATA || inLen < (DWORD) (modify ? 24 : 19)) return E_INSUFFICIENT_BUFFER;
		memcpy(entry.structure.b, in, inLen); entry.structure.len = (int) inLen;
		entry.active = 1; entry.modify = modify; entry.nKeys = entry.next = 0;
		for (int k = 0; k < (modify ? 3 : 1); k++) {
			const char *digits = card.pad[k > 0];
			for (size_t i = 0; i < strlen(digits) && entry.nKeys < 120; i++) entry.keys[entry.nKeys++] = 0x2B;
			entry.keys[entry.nKeys++] = 0x0D;
		}
		return S_OK;
	}
	if (code == CTL(GET_KEY_PRESSED)) {
		out[0] = (entry.active && entry.next < entry.nKeys) ? (uint8_t) entry.keys[entry.next++] : 0x00;
		*returned = 1;
		return S_OK;
	}
	if (code == CTL(ABORT)) {
		entry.active = 0;
		return S_OK;
	}
	if (code == CTL(VERIFY_PIN_FINISH) || code == CTL(MODIFY_PIN_FINISH)) {
		int modify = code == CTL(MODIFY_PIN_FINISH), head = modify ? 24 : 19;
		uint8_t apdu[MAXDATA], resp[MAXDATA + 2];
		const uint8_t *s = entry.structure.b;
		if (!entry.active || entry.modify != modify) return E_INVALID_HANDLE;
		entry.active = 0;
		int n = entry.structure.len - head;
		memcpy(apdu, s + head, n);
		if (modify) {
			PutPin(apdu, 5 + s[5], card.pad[0], s[2], s[3], s[4]);
			PutPin(apdu, 5 + s[6], card.pad[1], s[2], s[3], s[4]);
		}
		else
			PutPin(apdu, 5, card.pad[0], s[2], s[3], s[4]);
		int len = CardCommand(apdu, n, resp);
		out[0] = resp[len - 2]; out[1] = resp[len - 1]; *returned = 2;
		return S_OK;
	}
	return ERROR_NOT_SUPPORTED;
}

/* ---------------------------------------------------------------- the exports */

DWORD SCardEstablishContext(DWORD scope, void *r1, void *r2, HANDLE *context)
{
	(void) scope; (void) r1; (void) r2;
	*context = 1;
	return S_OK;
}

DWORD SCardReleaseContext(HANDLE context)
{
	(void) context;
	return S_OK;
}

DWORD SCardListReaders(HANDLE context, const char *groups, char *readers, DWORD *len)
{
	const char *name = ReaderName();
	DWORD need = (DWORD) strlen(name) + 2;
	(void) context; (void) groups;
	if (!*name) return E_NO_READERS_AVAILABLE;
	if (readers) {
		if (*len < need) { *len = need; return E_INSUFFICIENT_BUFFER; }
		memcpy(readers, name, need - 1);
		readers[need - 1] = 0;
	}
	*len = need;
	return S_OK;
}

typedef struct {
	const char *reader; void *userData;
	DWORD currentState, eventState, atrLength;
	uint8_t atr[36];
} ReaderState;

DWORD SCardGetStatusChange(HANDLE context, DWORD timeout, ReaderState *states, DWORD count)
{
	(void) context;
	for (DWORD waited = 0;; waited += 50) {
		int changed = 0;
		for (DWORD i = 0; i < count; i++) {
			ReaderState *r = &states[i];
			if (!*ReaderName() || strcmp(r->reader, ReaderName())) { r->eventState = STATE_UNKNOWN | STATE_CHANGED; return E_UNKNOWN_READER; }
			DWORD state = STATE_EMPTY;
			r->atrLength = 0;
			if (CardPresent()) {
				state = STATE_PRESENT;
				for (int h = 0; h < 16; h++) if (handles[h].used && handles[h].gen == card.gen) state |= STATE_INUSE;
				r->atrLength = (DWORD) card.atr.len;
				memcpy(r->atr, card.atr.b, card.atr.len > 36 ? 36 : card.atr.len);
			}
			if ((r->currentState & ~STATE_CHANGED) != state) { state |= STATE_CHANGED; changed = 1; }
			r->eventState = state;
		}
		if (changed || timeout == 0) return S_OK;
		if (timeout != 0xFFFFFFFFu && waited >= timeout) return E_TIMEOUT;
		usleep(50000);
	}
}

DWORD SCardConnect(HANDLE context, const char *reader, DWORD share, DWORD preferred, HANDLE *card_, DWORD *active)
{
	(void) context;
	if (share < 1 || share > 3) return E_INVALID_VALUE;
	if (!*ReaderName() || strcmp(reader, ReaderName())) return E_UNKNOWN_READER;
	if (!CardPresent()) return W_REMOVED_CARD;
	if (!(preferred & (DWORD) card.protocol)) return E_PROTO_MISMATCH;
	for (int h = 0; h < 16; h++)
		if (handles[h].used && handles[h].gen == card.gen && (handles[h].exclusive || share == 1))
			return E_SHARING_VIOLATION;
	for (int h = 0; h < 16; h++)
		if (!handles[h].used) {
			handles[h].used = 1; handles[h].exclusive = share == 1; handles[h].gen = card.gen;
			handles[h].protocol = (DWORD) card.protocol;
			*card_ = h + 1; *active = handles[h].protocol;
			return S_OK;
		}
	return E_SHARING_VIOLATION;
}

DWORD SCardReconnect(HANDLE h, DWORD share, DWORD preferred, DWORD init, DWORD *active)
{
	Handle *p = GetHandle(h);
	if (!p) return E_INVALID_HANDLE;
	if (share < 1 || share > 3) return E_INVALID_VALUE;
	if (!CardValid(p)) return W_REMOVED_CARD;
	if (!(preferred & (DWORD) card.protocol)) return E_PROTO_MISMATCH;
	p->exclusive = share == 1;
	if (init != 0) ResetCard();
	*active = p->protocol;
	return S_OK;
}

DWORD SCardDisconnect(HANDLE h, DWORD disposition)
{
	Handle *p = GetHandle(h);
	if (!p) return E_INVALID_HANDLE;
	if (disposition != 0 && CardValid(p)) ResetCard();
	p->used = 0;
	return S_OK;
}

DWORD SCardStatus(HANDLE h, char *name, DWORD *nameLen, DWORD *state, DWORD *protocol, uint8_t *atr, DWORD *atrLen)
{
	Handle *p = GetHandle(h);
	const char *reader = ReaderName();
	DWORD need = (DWORD) strlen(reader) + 2;
	if (!p) return E_INVALID_HANDLE;
	if (!CardValid(p)) return W_REMOVED_CARD;
	if (*nameLen < need || *atrLen < (DWORD) card.atr.len) return E_INSUFFICIENT_BUFFER;
	memcpy(name, reader, need - 1); name[need - 1] = 0;
	*nameLen = need; *state = 6; *protocol = p->protocol;
	memcpy(atr, card.atr.b, card.atr.len); *atrLen = (DWORD) card.atr.len;
	return S_OK;
}

DWORD SCardBeginTransaction(HANDLE h)
{
	Handle *p = GetHandle(h);
	if (!p) return E_INVALID_HANDLE;
	return CardValid(p) ? S_OK : Gone();
}

DWORD SCardEndTransaction(HANDLE h, DWORD disposition)
{
	Handle *p = GetHandle(h);
	if (!p) return E_INVALID_HANDLE;
	if (!CardValid(p)) return W_REMOVED_CARD;
	if (disposition != 0) ResetCard();
	return S_OK;
}

typedef struct { DWORD protocol, length; } IoRequest;

DWORD SCardTransmit(HANDLE h, const IoRequest *sendPci, const uint8_t *send, DWORD sendLen,
	IoRequest *recvPci, uint8_t *recv, DWORD *recvLen)
{
	Handle *p = GetHandle(h);
	uint8_t resp[MAXDATA + 2];
	(void) sendPci; (void) recvPci;
	if (!p) return E_INVALID_HANDLE;
	if (!CardValid(p)) return Gone();
	int len = CardCommand(send, (int) sendLen, resp);
	if (*recvLen < (DWORD) len) return E_INSUFFICIENT_BUFFER;
	memcpy(recv, resp, len); *recvLen = (DWORD) len;
	return S_OK;
}

DWORD SCardControl(HANDLE h, DWORD code, const uint8_t *in, DWORD inLen, uint8_t *out, DWORD outSize, DWORD *returned)
{
	Handle *p = GetHandle(h);
	if (!p) return E_INVALID_HANDLE;
	if (!CardValid(p)) return W_REMOVED_CARD;
	return PadControl(code, in, inLen, out, outSize, returned);
}

DWORD SCardGetAttrib(HANDLE h, DWORD id, uint8_t *attr, DWORD *len)
{
	Handle *p = GetHandle(h);
	uint8_t v[64]; DWORD n;
	if (!p) return E_INVALID_HANDLE;
	if (!CardValid(p)) return W_REMOVED_CARD;
	switch (id) {
	case 0x00090303: n = (DWORD) card.atr.len; memcpy(v, card.atr.b, n); break;   /* ATR string */
	case 0x00010100: n = sizeof "Galvira"; memcpy(v, "Galvira", n); break;       /* vendor name */
	case 0x00010101: n = sizeof "Virtual Reader"; memcpy(v, "Virtual Reader", n); break;
	case 0x00010102: n = 4; v[0] = 0x03; v[1] = 0x00; v[2] = 0x02; v[3] = 0x01; break;   /* 1.2.3 */
	case 0x00010103: n = sizeof "VR-0001"; memcpy(v, "VR-0001", n); break;
	case 0x00020110: n = 4; v[0] = 0x01; v[1] = 0x00; v[2] = 0x20; v[3] = 0x00; break;   /* USB #1 */
	default: return E_UNSUPPORTED_FEATURE;
	}
	if (*len < n) return E_INSUFFICIENT_BUFFER;
	memcpy(attr, v, n); *len = n;
	return S_OK;
}

DWORD SCardSetAttrib(HANDLE h, DWORD id, const uint8_t *attr, DWORD len)
{
	(void) h; (void) id; (void) attr; (void) len;
	return ERROR_NOT_SUPPORTED;
}
