/*
 * This is a stand-in for netConfigUm.dll, the native VCA renderer and camera link that
 * VcaConfig, VcaSearchSession and VcaConfigSearchSession call. It draws nothing and talks to no
 * camera: it keeps what it is given (mode, size, background image, events, options,
 * configuration) and calls back as the native side would. Built with gcc into
 * libnetConfigUm.so, which Mono loads for "netConfigUm.dll".
 */
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <unistd.h>
#include <sys/time.h>

/* Native times count seconds from 1 January 2000 UTC, which is this many Unix seconds. */
#define BASE2000 946684800

typedef void (*invalidate_cb)(void *p, int x, int y, int dx, int dy);
typedef void (*alarm_cb)(void *p, unsigned time1, unsigned time2, int flags, int states);
typedef void (*tag_cb)(void *p, const void *data, int len);
typedef void (*constate_cb)(void *p, int state);
typedef void (*search_cb)(void *p, unsigned time, int msec, int progress, int alarmState);
typedef void (*configsearch_cb)(void *p, unsigned time, const void *config, int len);

enum { OFFLINE, CONNECTING, ONLINE, FAILED };

struct option {
	char *name, *value;
	struct option *next;
};

struct view {
	void *cbData;
	unsigned viprocId, pluginId;
	char *lang;
	int x, y, dx, dy;
	invalidate_cb invalidate;
	alarm_cb alarm;
	tag_cb tag;
	constate_cb conState;
	int mode, flags, level;
	int bgWidth, bgHeight, bgStride, bgFormat;
	unsigned char *bg;
	int event, wparam, lparam;
	char *url;
	int line, state;
	struct option *options;
};

/* A running alarm or configuration search; the list holds those still running. */
struct search {
	char *url;
	int track, layer;
	unsigned t0, t1;
	unsigned char *config;
	int configLen;
	void *cbData;
	search_cb cb;
	configsearch_cb configCb;
	volatile int stop;
	struct option *options;
	struct search *next;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct search *searches;
/* The configuration last written through any view: what the camera's recordings carry. */
static unsigned char *storedConfig;
static int storedConfigLen;

static char *dupstr(const char *s)
{
	return s ? strdup(s) : NULL;
}

static int setOption(struct option **list, const char *name, const char *value)
{
	struct option *o;
	if (!name)
		return -1;
	for (o = *list; o && strcmp(o->name, name); o = o->next)
		;
	if (!o) {
		o = calloc(1, sizeof *o);
		o->name = strdup(name);
		o->next = *list;
		*list = o;
	}
	free(o->value);
	o->value = strdup(value ? value : "");
	return 0;
}

/* Writes the value as UTF-16 (from the UTF-8 Mono passes) into buf of bufSize bytes and
 * returns its length in characters, or -1 for an unknown option. */
static int getOption(struct option *list, const char *name, unsigned short *buf, int bufSize)
{
	const unsigned char *s;
	int n = 0;
	while (list && name && strcmp(list->name, name))
		list = list->next;
	if (!list || !name || !buf || bufSize < 2)
		return -1;
	for (s = (const unsigned char *)list->value; *s && n < bufSize / 2 - 2; ) {
		unsigned c = *s++;
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (more)
			c &= 0x3F >> more;
		for (; more && (*s & 0xC0) == 0x80; more--)
			c = (c << 6) | (*s++ & 0x3F);
		if (c >= 0x10000) {
			c -= 0x10000;
			buf[n++] = 0xD800 | (c >> 10);
			buf[n++] = 0xDC00 | (c & 0x3FF);
		} else
			buf[n++] = c;
	}
	buf[n] = 0;
	return n;
}

static void freeOptions(struct option *o)
{
	while (o) {
		struct option *next = o->next;
		free(o->name);
		free(o->value);
		free(o);
		o = next;
	}
}

static void repaint(struct view *v)
{
	if (v->invalidate)
		v->invalidate(v->cbData, 0, 0, v->dx, v->dy);
}

/* ---- analysis view ---- */

void *vp_init(void *cbData, unsigned viprocId, unsigned pluginId, const char *lang,
	int x, int y, int dx, int dy,
	invalidate_cb cb1, alarm_cb cb2, tag_cb cb3, constate_cb cb4)
{
	struct view *v;
	if (pluginId == 0)
		return NULL;
	v = calloc(1, sizeof *v);
	v->cbData = cbData;
	v->viprocId = viprocId;
	v->pluginId = pluginId;
	v->lang = dupstr(lang);
	v->x = x; v->y = y; v->dx = dx; v->dy = dy;
	v->invalidate = cb1;
	v->alarm = cb2;
	v->tag = cb3;
	v->conState = cb4;
	return v;
}

void vp_terminate(struct view *v)
{
	if (!v)
		return;
	free(v->lang);
	free(v->bg);
	free(v->url);
	freeOptions(v->options);
	free(v);
}

void vp_draw(struct view *v, void *hwnd, int x, int y, int dx, int dy)
{
}

void vp_setBgImage(struct view *v, int width, int height, int stride, int fmt, const void *data)
{
	if (!v)
		return;
	free(v->bg);
	v->bg = NULL;
	if (data && stride > 0 && height > 0) {
		v->bg = malloc((size_t)stride * height);
		memcpy(v->bg, data, (size_t)stride * height);
	}
	v->bgWidth = width; v->bgHeight = height; v->bgStride = stride; v->bgFormat = fmt;
	repaint(v);
}

void vp_setMode(struct view *v, int mode, int flags, int level)
{
	if (!v)
		return;
	v->mode = mode; v->flags = flags; v->level = level;
	repaint(v);
}

void vp_handleEvent(struct view *v, int winEvent, int wparam, int lparam)
{
	if (!v)
		return;
	v->event = winEvent; v->wparam = wparam; v->lparam = lparam;
}

void vp_setSize(struct view *v, int dx, int dy)
{
	if (!v)
		return;
	v->dx = dx; v->dy = dy;
}

/* Writes store the bytes (and, with isUpdate, pass them to the tag callback); reads copy the
 * stored bytes into data and return how many were copied. */
int vp_updateConfiguration(struct view *v, void *data, int len, int isWrite, int isUpdate)
{
	int n;
	if (!v || len < 0)
		return 0;
	pthread_mutex_lock(&lock);
	if (!isWrite) {
		n = storedConfigLen < len ? storedConfigLen : len;
		memcpy(data, storedConfig, n);
		pthread_mutex_unlock(&lock);
		return n;
	}
	free(storedConfig);
	storedConfig = malloc(len ? len : 1);
	memcpy(storedConfig, data, len);
	storedConfigLen = len;
	pthread_mutex_unlock(&lock);
	if (isUpdate && v->tag)
		v->tag(v->cbData, data, len);
	repaint(v);
	return len;
}

static void setState(struct view *v, int state)
{
	v->state = state;
	if (v->conState)
		v->conState(v->cbData, state);
}

/* Reports the view's alarm state at the current time: with no video behind it, no alarm. */
static void reportAlarm(struct view *v)
{
	struct timeval now;
	if (!v->alarm)
		return;
	gettimeofday(&now, NULL);
	v->alarm(v->cbData, (unsigned)(now.tv_sec - BASE2000), (unsigned)(now.tv_usec / 1000), 0, 0);
}

/* There is no camera to reach: a url goes Connecting, then Online and reports the alarm state;
 * null goes Offline. */
void vp_connectVca(struct view *v, const char *url, int line)
{
	if (!v)
		return;
	free(v->url);
	v->url = dupstr(url);
	v->line = line;
	if (url) {
		setState(v, CONNECTING);
		setState(v, ONLINE);
		reportAlarm(v);
	} else
		setState(v, OFFLINE);
	repaint(v);
}

int vp_setOption(struct view *v, const char *option, const char *value)
{
	return v ? setOption(&v->options, option, value) : -1;
}

int vp_getOption(struct view *v, const char *option, unsigned short *buf, int bufSize)
{
	return v ? getOption(v->options, option, buf, bufSize) : -1;
}

/* ---- searches ---- */

static const char *methodNames[] = { "Motion", "Motion+", "Objects" };

int VUPL_querySearchMethod(int index, unsigned viprocId, unsigned short *name, int nameMax,
	unsigned *pluginId)
{
	unsigned ids[] = { 0x00000002, 0xB0E80004, viprocId };
	const char *s;
	int n = 0;
	if (viprocId == 0 || index < 0 || index >= 3 || nameMax <= 0)
		return 1;
	for (s = methodNames[index]; *s && n < nameMax - 1; s++)
		name[n++] = (unsigned char)*s;
	name[n] = 0;
	*pluginId = ids[index];
	return 0;
}

/* Removes s from the running list and frees it; the handle is then no longer valid. */
static void endSearch(struct search *s)
{
	struct search **p;
	pthread_mutex_lock(&lock);
	for (p = &searches; *p; p = &(*p)->next) {
		if (*p == s) {
			*p = s->next;
			break;
		}
	}
	pthread_mutex_unlock(&lock);
	free(s->url);
	free(s->config);
	freeOptions(s->options);
	free(s);
}

/* Finds a running search under the lock, which the caller releases. */
static struct search *findSearch(void *handle)
{
	struct search *s;
	pthread_mutex_lock(&lock);
	for (s = searches; s && s != handle; s = s->next)
		;
	return s;
}

#define STEPS 10

/* Steps through t0..t1 in STEPS parts, with progress rising to 100; a stop ends it with -1.
 * With no video behind it, no step finds an alarm. */
static void *searchThread(void *arg)
{
	struct search *s = arg;
	long long span = s->t1 > s->t0 ? (long long)(s->t1 - s->t0) * 1000 : 0;
	long long off = 0;
	int i;
	for (i = 1; i <= STEPS; i++) {
		usleep(20000);
		if (s->stop)
			break;
		off = span * i / STEPS;
		s->cb(s->cbData, s->t0 + (unsigned)(off / 1000), (int)(off % 1000), i * 100 / STEPS, 0);
	}
	if (i <= STEPS)
		s->cb(s->cbData, s->t0 + (unsigned)(off / 1000), (int)(off % 1000), -1, 0);
	endSearch(s);
	return NULL;
}

/* Reports the configuration stored for the interval at its start, then time 0 for the end. */
static void *configSearchThread(void *arg)
{
	struct search *s = arg;
	unsigned char *config = NULL;
	int len = 0;
	usleep(20000);
	pthread_mutex_lock(&lock);
	if (storedConfig) {
		len = storedConfigLen;
		config = malloc(len ? len : 1);
		memcpy(config, storedConfig, len);
	}
	pthread_mutex_unlock(&lock);
	if (config && !s->stop)
		s->configCb(s->cbData, s->t0, config, len);
	free(config);
	s->configCb(s->cbData, 0, NULL, 0);
	endSearch(s);
	return NULL;
}

static struct search *newSearch(const char *url, int track, unsigned t0, unsigned t1, void *cbData)
{
	struct search *s = calloc(1, sizeof *s);
	s->url = dupstr(url);
	s->track = track;
	s->t0 = t0;
	s->t1 = t1;
	s->cbData = cbData;
	return s;
}

static struct search *startSearch(struct search *s, void *(*run)(void *))
{
	pthread_t thread;
	pthread_mutex_lock(&lock);
	s->next = searches;
	searches = s;
	pthread_mutex_unlock(&lock);
	if (pthread_create(&thread, NULL, run, s)) {
		endSearch(s);
		return NULL;
	}
	pthread_detach(thread);
	return s;
}

void *VUPL_startSearch(const char *url, int track, const void *config, int configLen,
	unsigned t0, unsigned t1, int layer, void *cbData, search_cb cb)
{
	struct search *s;
	if (!cb)
		return NULL;
	s = newSearch(url, track, t0, t1, cbData);
	s->layer = layer;
	if (config && configLen > 0) {
		s->config = malloc(configLen);
		memcpy(s->config, config, configLen);
		s->configLen = configLen;
	}
	s->cb = cb;
	return startSearch(s, searchThread);
}

void VUPL_stopSearch(void *handle)
{
	struct search *s = findSearch(handle);
	if (s)
		s->stop = 1;
	pthread_mutex_unlock(&lock);
}

int VUPL_setOption(void *handle, const char *option, const char *value)
{
	struct search *s = findSearch(handle);
	int rv = s ? setOption(&s->options, option, value) : -1;
	pthread_mutex_unlock(&lock);
	return rv;
}

int VUPL_getOption(void *handle, const char *option, unsigned short *buf, int bufSize)
{
	struct search *s = findSearch(handle);
	int rv = s ? getOption(s->options, option, buf, bufSize) : -1;
	pthread_mutex_unlock(&lock);
	return rv;
}

void *VUPL_startConfigSearch(const char *url, int track, unsigned t0, unsigned t1,
	void *cbData, configsearch_cb cb)
{
	struct search *s;
	if (!cb)
		return NULL;
	s = newSearch(url, track, t0, t1, cbData);
	s->configCb = cb;
	return startSearch(s, configSearchThread);
}

void VUPL_stopConfigSearch(void *handle)
{
	VUPL_stopSearch(handle);
}
