/*
 * Stand-in for GpsLibCE, the maker's native GPS/NMEA engine behind GpsToolsNETcf, which is shipped
 * apart and cannot be had. Written from the wrapper's [DllImport("GpsLibCE")] calls; built with gcc
 * into libGpsLibCE.so beside the assemblies.
 *
 * Handles are small ints. Each object holds its own error: X_GetErrHandle returns the object's handle,
 * a call clears the error and sets number and text on failure. Strings handed back are UTF-16 buffers
 * that the object owns. Events reach the wrapper as WM_GPSTOOLS_EV sent to the callback "window",
 * which is a function pointer (msg, wParam, lParam) given by the MessageWindow stand-in.
 *
 * Codes of this stand-in:
 *   Movement.Speed(frm)        0 knots, 1 km/h, 2 mph, 3 m/s
 *   Position.Altitude(frm)     0 metres, 1 feet
 *   Position.LatitudeString    0 decimal degrees "-33.856780", 1 degrees and minutes "33 51.4068 S",
 *   (frm), LongitudeString     2 degrees, minutes and seconds "33 51 24.41 S" (E/W for longitude)
 *   Datum, NmeaParser.GpsDatum 0 WGS 84        Grid  0 UTM        any other code is refused
 *   Zone                       the UTM zone number, 1 to 60, as a string
 *   GpsFix.FixType             the GGA fix quality (0 invalid, 1 GPS, 2 DGPS, ...); an RMC with status A
 *                              gives 1 until a GGA tells, status V gives 0
 *   GetGpsFix(timeout, t)      waits up to timeout ms for a fix whose FixType is at least t
 *   Satellites.Item(i), NmeaSentence.Fields(i)   0-based; Fields(0) is the first field after the command
 *   ComPort n                  the device path in the environment variable GPSLIBCE_COM<n> (a FIFO serves
 *                              as a loopback device)
 */
#include <errno.h>
#include <fcntl.h>
#include <math.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

#define WM_GPSTOOLS_EV (0x400 + 101)
#define EV_GENERIC 1
#define EV_GPSFIX 5
#define EV_SATELLITES 6
#define EV_MOVEMENT 7
#define EV_QUALITY 8
#define EV_COMSTATUS 9

#define MAXOBJ 16384    /* the handles table's first size; it doubles when full */
#define MAXSATS 32
#define MAXFIELDS 40
#define MAXLINE 256

static const double D2R = M_PI / 180.0;

enum { T_ANY, T_PARSER, T_SENTENCE, T_FIX, T_POSITION, T_SATELLITES, T_SATELLITE, T_MOVEMENT, T_QUALITY,
       T_COMSTATUS, T_LICENSE };

typedef struct { double lat, lon, alt; short datum, grid; } pos_t;   /* degrees, metres */
typedef struct { int type; pos_t pos; short hour, minute, second, ms, year, month, day; } fix_t;
typedef struct { short id, elevation, azimuth, snr; } sat_t;
typedef struct { int count; sat_t sat[MAXSATS]; } sats_t;
typedef struct { double knots, heading, magvar; } move_t;
typedef struct { double pdop, hdop, vdop; } quality_t;
typedef struct { int valid; short port; int baud; } com_t;
typedef struct { char body[MAXLINE], text[MAXLINE]; int off[MAXFIELDS], count; } sentence_t;
typedef void (*hwnd_t)(int msg, intptr_t wparam, intptr_t lparam);

typedef struct
{
    pthread_mutex_t mu;
    pthread_cond_t changed;
    hwnd_t hwnd;
    int noevents, have_fix, have_sats, have_move, have_quality;
    short datum;
    fix_t fix;
    sats_t sats, pending;
    move_t move;
    quality_t quality;
    com_t com;
    int fd, running;
    pthread_t reader;
} parser_t;

typedef struct
{
    int type;
    short errnum;
    char errmsg[160];
    uint16_t errbuf[160], strbuf[MAXLINE];
    union
    {
        parser_t parser;
        sentence_t sentence;
        fix_t fix;
        pos_t pos;
        sats_t sats;
        sat_t sat;
        move_t move;
        quality_t quality;
        com_t com;
    } u;
} obj_t;

/* what one parse leaves for the caller: an error, and the events to deliver once the parser is unlocked */
typedef struct { short errnum; char errmsg[160]; int count, ev[8], handle[8]; } outcome_t;

static obj_t **g_objs;
static int g_size, g_next = 1;
static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;

static int new_obj(int type)
{
    int h = 0;
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < g_size - 1 && !h; i++, g_next = g_next % (g_size - 1) + 1)
    {
        if (!g_objs[g_next])
        {
            h = g_next;
        }
    }
    if (!h)
    {
        /* every handle is taken: the table grows, and the object gets the first new handle */
        int size = g_size ? 2 * g_size : MAXOBJ;
        obj_t **objs = realloc(g_objs, size * sizeof *objs);
        if (objs)
        {
            memset(objs + g_size, 0, (size - g_size) * sizeof *objs);
            h = g_size ? g_size : 1;
            g_objs = objs;
            g_size = size;
        }
    }
    if (h)
    {
        g_objs[h] = calloc(1, sizeof(obj_t));
        g_objs[h]->type = type;
    }
    pthread_mutex_unlock(&g_lock);
    return h;
}

static obj_t *get(int h, int type)
{
    obj_t *o;
    pthread_mutex_lock(&g_lock);
    o = (h > 0 && h < g_size) ? g_objs[h] : NULL;
    pthread_mutex_unlock(&g_lock);
    return (o && (type == T_ANY || o->type == type)) ? o : NULL;
}

/* the object of a call, with its error cleared */
static obj_t *use(int h, int type)
{
    obj_t *o = get(h, type);
    if (o)
    {
        o->errnum = 0;
        o->errmsg[0] = 0;
    }
    return o;
}

static void set_err(obj_t *o, short num, const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    o->errnum = num;
    vsnprintf(o->errmsg, sizeof o->errmsg, fmt, ap);
    va_end(ap);
}

static void *utf16(uint16_t *buf, int size, const char *s)
{
    int i = 0;
    for (; s[i] && i < size - 1; i++)
    {
        buf[i] = (unsigned char)s[i];
    }
    buf[i] = 0;
    return buf;
}

static void *str_out(obj_t *o, const char *s)
{
    return utf16(o->strbuf, MAXLINE, s);
}

static void set_port(obj_t *o, int on);

static void del_obj(int h, int type)
{
    obj_t *o = get(h, type);
    if (!o)
    {
        return;
    }
    if (type == T_PARSER)
    {
        set_port(o, 0);
        pthread_mutex_destroy(&o->u.parser.mu);
        pthread_cond_destroy(&o->u.parser.changed);
    }
    pthread_mutex_lock(&g_lock);
    g_objs[h] = NULL;
    pthread_mutex_unlock(&g_lock);
    free(o);
}

/* a new object of the given type holding a copy of data */
static int new_copy(int type, const void *data, size_t size)
{
    int h = new_obj(type);
    if (h)
    {
        memcpy(&get(h, type)->u, data, size);
    }
    return h;
}

short Error_ErrNum(int h)
{
    obj_t *o = get(h, T_ANY);
    return o ? o->errnum : 0;
}

short Error_ErrDesc(int h, void **msg)
{
    obj_t *o = get(h, T_ANY);
    if (!o)
    {
        return 0;
    }
    *msg = utf16(o->errbuf, 160, o->errmsg);
    return o->errnum;
}

#define OBJECT(Name, T) \
    int Name##_GetErrHandle(int h) { return get(h, T) ? h : 0; } \
    void Name##_Delete(int h) { del_obj(h, T); }
#define GETTER(ret, fn, T, expr) \
    ret fn(int h) { obj_t *o = use(h, T); return o ? (ret)(expr) : 0; }
#define GETTER_D(fn, T, expr) \
    void fn(int h, double *v) { obj_t *o = use(h, T); if (o) *v = (expr); }

/* ---------------------------------------------------------------- Position */

OBJECT(Position, T_POSITION)

int Position_New(void)
{
    return new_obj(T_POSITION);
}

static int utm_zone(double lon)
{
    int zone = (int)floor((lon + 180.0) / 6.0) + 1;
    return zone > 60 ? 60 : (zone < 1 ? 1 : zone);
}

/* WGS 84 ellipsoid, UTM transverse Mercator series */
static const double A = 6378137.0, F = 1 / 298.257223563, K0 = 0.9996;

static void to_utm(const pos_t *p, int zone, double *east, double *north)
{
    double e2 = F * (2 - F), ep2 = e2 / (1 - e2), phi = p->lat * D2R;
    double n = A / sqrt(1 - e2 * sin(phi) * sin(phi)), t = tan(phi) * tan(phi), c = ep2 * cos(phi) * cos(phi);
    double a = cos(phi) * (p->lon - (zone * 6 - 183)) * D2R;
    double m = A * ((1 - e2 / 4 - 3 * e2 * e2 / 64 - 5 * e2 * e2 * e2 / 256) * phi
                    - (3 * e2 / 8 + 3 * e2 * e2 / 32 + 45 * e2 * e2 * e2 / 1024) * sin(2 * phi)
                    + (15 * e2 * e2 / 256 + 45 * e2 * e2 * e2 / 1024) * sin(4 * phi)
                    - (35 * e2 * e2 * e2 / 3072) * sin(6 * phi));
    *east = K0 * n * (a + (1 - t + c) * pow(a, 3) / 6 + (5 - 18 * t + t * t + 72 * c - 58 * ep2) * pow(a, 5) / 120)
            + 500000.0;
    *north = K0 * (m + n * tan(phi) * (a * a / 2 + (5 - t + 9 * c + 4 * c * c) * pow(a, 4) / 24
                                       + (61 - 58 * t + t * t + 600 * c - 330 * ep2) * pow(a, 6) / 720));
    if (p->lat < 0)
    {
        *north += 10000000.0;
    }
}

static void from_utm(pos_t *p, int zone, int south, double east, double north)
{
    double e2 = F * (2 - F), ep2 = e2 / (1 - e2), e1 = (1 - sqrt(1 - e2)) / (1 + sqrt(1 - e2));
    double x = east - 500000.0, y = south ? north - 10000000.0 : north;
    double mu = y / K0 / (A * (1 - e2 / 4 - 3 * e2 * e2 / 64 - 5 * e2 * e2 * e2 / 256));
    double phi = mu + (3 * e1 / 2 - 27 * pow(e1, 3) / 32) * sin(2 * mu)
                 + (21 * e1 * e1 / 16 - 55 * pow(e1, 4) / 32) * sin(4 * mu)
                 + (151 * pow(e1, 3) / 96) * sin(6 * mu) + (1097 * pow(e1, 4) / 512) * sin(8 * mu);
    double s2 = sin(phi) * sin(phi), n = A / sqrt(1 - e2 * s2), t = tan(phi) * tan(phi);
    double c = ep2 * cos(phi) * cos(phi), r = A * (1 - e2) / pow(1 - e2 * s2, 1.5), d = x / (n * K0);
    p->lat = (phi - (n * tan(phi) / r) * (d * d / 2 - (5 + 3 * t + 10 * c - 4 * c * c - 9 * ep2) * pow(d, 4) / 24
                                          + (61 + 90 * t + 298 * c + 45 * t * t - 252 * ep2 - 3 * c * c)
                                                * pow(d, 6) / 720)) / D2R;
    p->lon = zone * 6 - 183 + (d - (1 + 2 * t + c) * pow(d, 3) / 6
                               + (5 - 2 * c + 28 * t - 3 * c * c + 8 * ep2 + 24 * t * t) * pow(d, 5) / 120)
                                  / cos(phi) / D2R;
}

/* moves the position to the given UTM coordinates; NAN keeps the current one */
static void move_utm(int h, double east, double north, int zone)
{
    obj_t *o = use(h, T_POSITION);
    double e, n;
    if (!o)
    {
        return;
    }
    if (zone < 1 || zone > 60)
    {
        set_err(o, 20, "UTM zone %d is out of range 1 to 60", zone);
        return;
    }
    to_utm(&o->u.pos, utm_zone(o->u.pos.lon), &e, &n);
    from_utm(&o->u.pos, zone, o->u.pos.lat < 0, isnan(east) ? e : east, isnan(north) ? n : north);
}

GETTER_D(Position_GetLatitudeDecDeg, T_POSITION, o->u.pos.lat)
GETTER_D(Position_GetLongitudeDecDeg, T_POSITION, o->u.pos.lon)
GETTER_D(Position_GetLatitudeRads, T_POSITION, o->u.pos.lat * D2R)
GETTER_D(Position_GetLongitudeRads, T_POSITION, o->u.pos.lon * D2R)
GETTER(short, Position_GetDatum, T_POSITION, o->u.pos.datum)
GETTER(short, Position_GetGrid, T_POSITION, o->u.pos.grid)

void Position_SetLatitudeDecDeg(int h, double *v) { obj_t *o = use(h, T_POSITION); if (o) o->u.pos.lat = *v; }
void Position_SetLongitudeDecDeg(int h, double *v) { obj_t *o = use(h, T_POSITION); if (o) o->u.pos.lon = *v; }
void Position_SetLatitudeRads(int h, double *v) { obj_t *o = use(h, T_POSITION); if (o) o->u.pos.lat = *v / D2R; }
void Position_SetLongitudeRads(int h, double *v) { obj_t *o = use(h, T_POSITION); if (o) o->u.pos.lon = *v / D2R; }

void Position_GetNorthing(int h, double *v)
{
    obj_t *o = use(h, T_POSITION);
    double e;
    if (o)
    {
        to_utm(&o->u.pos, utm_zone(o->u.pos.lon), &e, v);
    }
}

void Position_GetEasting(int h, double *v)
{
    obj_t *o = use(h, T_POSITION);
    double n;
    if (o)
    {
        to_utm(&o->u.pos, utm_zone(o->u.pos.lon), v, &n);
    }
}

void Position_GetZone(int h, void **v)
{
    obj_t *o = use(h, T_POSITION);
    char zone[8];
    if (o)
    {
        snprintf(zone, sizeof zone, "%d", utm_zone(o->u.pos.lon));
        *v = str_out(o, zone);
    }
}

void Position_SetNorthing(int h, double *v)
{
    obj_t *o = get(h, T_POSITION);
    move_utm(h, NAN, *v, o ? utm_zone(o->u.pos.lon) : 0);
}

void Position_SetEasting(int h, double *v)
{
    obj_t *o = get(h, T_POSITION);
    move_utm(h, *v, NAN, o ? utm_zone(o->u.pos.lon) : 0);
}

void Position_SetZone(int h, short v)
{
    move_utm(h, NAN, NAN, v);
}

void Position_SetDatum(int h, short v)
{
    obj_t *o = use(h, T_POSITION);
    if (o && v != 0)
    {
        set_err(o, 21, "datum %d is not supported: 0 (WGS 84) only", v);
    }
}

void Position_SetGrid(int h, short v)
{
    obj_t *o = use(h, T_POSITION);
    if (o && v != 0)
    {
        set_err(o, 22, "grid %d is not supported: 0 (UTM) only", v);
    }
}

static short get_dms(int h, int lon, short *deg, short *min, double *sec, void **hemisphere)
{
    obj_t *o = use(h, T_POSITION);
    double v;
    if (!o)
    {
        return 0;
    }
    v = lon ? o->u.pos.lon : o->u.pos.lat;
    *hemisphere = str_out(o, v < 0 ? (lon ? "W" : "S") : (lon ? "E" : "N"));
    v = fabs(v);
    *deg = (short)floor(v);
    *min = (short)floor((v - *deg) * 60);
    *sec = ((v - *deg) * 60 - *min) * 60;
    return 0;
}

short Position_GetLatitudeDMS(int h, short *d, short *m, double *s, void **hemi) { return get_dms(h, 0, d, m, s, hemi); }
short Position_GetLongitudeDMS(int h, short *d, short *m, double *s, void **hemi) { return get_dms(h, 1, d, m, s, hemi); }

static short set_dms(int h, int lon, double deg, double min, double sec, const uint16_t *hemisphere)
{
    obj_t *o = use(h, T_POSITION);
    const char *positive = lon ? "E" : "N", *negative = lon ? "W" : "S";
    char hemi = hemisphere ? (char)hemisphere[0] : 0;
    double v = deg + min / 60 + sec / 3600;
    if (!o)
    {
        return 0;
    }
    if (hemi != positive[0] && hemi != negative[0])
    {
        set_err(o, 23, "hemisphere must be %s or %s", positive, negative);
        return 0;
    }
    *(lon ? &o->u.pos.lon : &o->u.pos.lat) = hemi == negative[0] ? -v : v;
    return 0;
}

short Position_SetLatitudeDMS(int h, double *d, double *m, double *s, uint16_t *hemi) { return set_dms(h, 0, *d, *m, *s, hemi); }
short Position_SetLongitudeDMS(int h, double *d, double *m, double *s, uint16_t *hemi) { return set_dms(h, 1, *d, *m, *s, hemi); }

static short get_string(int h, int lon, void **str, short frm)
{
    obj_t *o = use(h, T_POSITION);
    short deg, min;
    double sec, minutes;
    void *hemi;
    char s[64], hemisphere;
    if (!o)
    {
        return 0;
    }
    get_dms(h, lon, &deg, &min, &sec, &hemi);
    hemisphere = (char)((uint16_t *)hemi)[0];
    switch (frm)
    {
    case 0:
        snprintf(s, sizeof s, "%.6f", lon ? o->u.pos.lon : o->u.pos.lat);
        break;
    /* rounded as printed, minutes or seconds of 60 carry into the minutes and degrees */
    case 1:
        minutes = round((min + sec / 60) * 10000) / 10000;
        snprintf(s, sizeof s, "%d %07.4f %c", deg + (minutes >= 60), minutes >= 60 ? minutes - 60 : minutes, hemisphere);
        break;
    case 2:
        sec = round(sec * 100) / 100;
        min += sec >= 60;
        snprintf(s, sizeof s, "%d %02d %05.2f %c", deg + (min >= 60), min >= 60 ? min - 60 : min, sec >= 60 ? sec - 60 : sec, hemisphere);
        break;
    default:
        set_err(o, 24, "string format %d is not supported: 0, 1 or 2", frm);
        return 0;
    }
    *str = str_out(o, s);
    return 0;
}

short Position_GetLatitudeString(int h, void **str, short frm) { return get_string(h, 0, str, frm); }
short Position_GetLongitudeString(int h, void **str, short frm) { return get_string(h, 1, str, frm); }

static double altitude_factor(obj_t *o, short frm)
{
    if (frm != 0 && frm != 1)
    {
        set_err(o, 25, "altitude unit %d is not supported: 0 (metres) or 1 (feet)", frm);
    }
    return frm == 1 ? 0.3048 : 1.0;
}

void Position_GetAltitude(int h, short frm, double *v)
{
    obj_t *o = use(h, T_POSITION);
    if (o)
    {
        *v = o->u.pos.alt / altitude_factor(o, frm);
    }
}

void Position_SetAltitude(int h, double *alt, short frm)
{
    obj_t *o = use(h, T_POSITION);
    double factor = o ? altitude_factor(o, frm) : 0;
    if (o && !o->errnum)
    {
        o->u.pos.alt = *alt * factor;
    }
}

/* ---------------------------------------------------------------- data objects */

OBJECT(GpsFix, T_FIX)
GETTER(int, GpsFix_GetPosition, T_FIX, new_copy(T_POSITION, &o->u.fix.pos, sizeof(pos_t)))
GETTER(int, GpsFix_GetFixType, T_FIX, o->u.fix.type)
GETTER(short, GpsFix_GetHour, T_FIX, o->u.fix.hour)
GETTER(short, GpsFix_GetMinute, T_FIX, o->u.fix.minute)
GETTER(short, GpsFix_GetSecond, T_FIX, o->u.fix.second)
GETTER(short, GpsFix_GetMilliSecond, T_FIX, o->u.fix.ms)
GETTER(short, GpsFix_GetYear, T_FIX, o->u.fix.year)
GETTER(short, GpsFix_GetMonth, T_FIX, o->u.fix.month)
GETTER(short, GpsFix_GetDay, T_FIX, o->u.fix.day)

OBJECT(Satellites, T_SATELLITES)
GETTER(short, Satellites_GetCount, T_SATELLITES, o->u.sats.count)

int Satellites_Item(int h, short i)
{
    obj_t *o = use(h, T_SATELLITES);
    if (!o || i < 0 || i >= o->u.sats.count)
    {
        return 0;
    }
    return new_copy(T_SATELLITE, &o->u.sats.sat[i], sizeof(sat_t));
}

OBJECT(Satellite, T_SATELLITE)
GETTER(short, Satellite_GetID, T_SATELLITE, o->u.sat.id)
GETTER(short, Satellite_GetSNR, T_SATELLITE, o->u.sat.snr)
GETTER(short, Satellite_GetElevation, T_SATELLITE, o->u.sat.elevation)
GETTER(short, Satellite_GetAzimuth, T_SATELLITE, o->u.sat.azimuth)

OBJECT(Movement, T_MOVEMENT)
GETTER_D(Movement_GetHeading, T_MOVEMENT, o->u.move.heading)
GETTER_D(Movement_GetMagneticVariation, T_MOVEMENT, o->u.move.magvar)

void Movement_GetSpeed(int h, short frm, double *v)
{
    static const double per_knot[] = { 1.0, 1.852, 1.852 / 1.609344, 1852.0 / 3600.0 };
    obj_t *o = use(h, T_MOVEMENT);
    if (o && (frm < 0 || frm > 3))
    {
        set_err(o, 30, "speed unit %d is not supported: 0 knots, 1 km/h, 2 mph, 3 m/s", frm);
    }
    else if (o)
    {
        *v = o->u.move.knots * per_knot[frm];
    }
}

OBJECT(Quality, T_QUALITY)
GETTER_D(Quality_GetPDOP, T_QUALITY, o->u.quality.pdop)
GETTER_D(Quality_GetHDOP, T_QUALITY, o->u.quality.hdop)
GETTER_D(Quality_GetVDOP, T_QUALITY, o->u.quality.vdop)

OBJECT(ComStatus, T_COMSTATUS)
GETTER(int, ComStatus_GetValidNmea, T_COMSTATUS, o->u.com.valid)
GETTER(short, ComStatus_GetComPort, T_COMSTATUS, o->u.com.port)
GETTER(int, ComStatus_GetBaudRate, T_COMSTATUS, o->u.com.baud)

OBJECT(NmeaSentence, T_SENTENCE)
GETTER(short, NmeaSentence_GetFieldCount, T_SENTENCE, o->u.sentence.count - 1)

void NmeaSentence_GetCommand(int h, void **v)
{
    obj_t *o = use(h, T_SENTENCE);
    if (o)
    {
        *v = str_out(o, o->u.sentence.body);
    }
}

void NmeaSentence_GetSentence(int h, void **v)
{
    obj_t *o = use(h, T_SENTENCE);
    if (o)
    {
        *v = str_out(o, o->u.sentence.text);
    }
}

void NmeaSentence_Fields(int h, short i, void **v)
{
    obj_t *o = use(h, T_SENTENCE);
    if (o && (i < 0 || i >= o->u.sentence.count - 1))
    {
        set_err(o, 31, "field %d is out of range 0 to %d", i, o->u.sentence.count - 2);
    }
    else if (o)
    {
        *v = str_out(o, o->u.sentence.body + o->u.sentence.off[i + 1]);
    }
}

/* ---------------------------------------------------------------- License */

OBJECT(License, T_LICENSE)

int License_New(void)
{
    return new_obj(T_LICENSE);
}

void License_SetLicenseKey(int h, uint16_t *key)
{
    obj_t *o = use(h, T_LICENSE);
    if (o)
    {
        set_err(o, 40, "licence key refused: this GpsLibCE stand-in accepts no key");
    }
}

/* ---------------------------------------------------------------- NmeaParser */

OBJECT(NmeaParser, T_PARSER)

int NmeaParser_New(void)
{
    int h = new_obj(T_PARSER);
    if (h)
    {
        parser_t *p = &get(h, T_PARSER)->u.parser;
        pthread_mutex_init(&p->mu, NULL);
        pthread_cond_init(&p->changed, NULL);
        p->fd = -1;
        p->com.port = 1;
        p->com.baud = 4800;
    }
    return h;
}

static void add_event(parser_t *p, outcome_t *out, int ev, int type, const void *data, size_t size)
{
    if (p->hwnd && !p->noevents && out->count < 8)
    {
        out->ev[out->count] = ev;
        out->handle[out->count++] = new_copy(type, data, size);
    }
}

static void deliver(parser_t *p, const outcome_t *out)
{
    for (int i = 0; i < out->count; i++)
    {
        if (out->handle[i])
        {
            p->hwnd(WM_GPSTOOLS_EV, out->ev[i], out->handle[i]);
        }
    }
}

static double coordinate(const char *value, const char *hemisphere)
{
    double v = atof(value), deg = floor(v / 100);
    v = deg + (v - deg * 100) / 60;
    return (hemisphere[0] == 'S' || hemisphere[0] == 'W') ? -v : v;
}

static void utc_time(fix_t *fix, const char *t)
{
    if (strlen(t) >= 6)
    {
        double seconds = atof(t + 4);
        fix->hour = (short)((t[0] - '0') * 10 + t[1] - '0');
        fix->minute = (short)((t[2] - '0') * 10 + t[3] - '0');
        fix->second = (short)seconds;
        fix->ms = (short)lround((seconds - fix->second) * 1000);
    }
}

static void position(parser_t *p, const char *lat, const char *ns, const char *lon, const char *ew)
{
    if (lat[0] && lon[0])
    {
        p->fix.pos.lat = coordinate(lat, ns);
        p->fix.pos.lon = coordinate(lon, ew);
    }
    p->fix.pos.datum = p->datum;
}

/* parses one sentence into the parser's state; p->mu is held */
static void parse(parser_t *p, const char *sentence, outcome_t *out)
{
    sentence_t s;
    const char *type;
    unsigned sum = 0, given = 0;
    int n = (int)strlen(sentence);
    char *star;
    memset(out, 0, sizeof *out);
    while (n > 0 && (sentence[n - 1] == '\r' || sentence[n - 1] == '\n' || sentence[n - 1] == ' '))
    {
        n--;
    }
    if (n >= MAXLINE || n < 1 || sentence[0] != '$')
    {
        out->errnum = 1;
        snprintf(out->errmsg, sizeof out->errmsg, "not an NMEA sentence: it must start with $ and be shorter than %d", MAXLINE);
        return;
    }
    memset(&s, 0, sizeof s);
    memcpy(s.text, sentence, n);
    memcpy(s.body, sentence + 1, n - 1);
    star = strchr(s.body, '*');
    for (char *c = s.body; *c && c != star; c++)
    {
        sum ^= (unsigned char)*c;
    }
    if (!star || sscanf(star + 1, "%2x", &given) != 1 || strlen(star + 1) != 2 || given != sum)
    {
        out->errnum = 2;
        snprintf(out->errmsg, sizeof out->errmsg, "checksum missing or wrong: %.2X expected", sum);
        return;
    }
    *star = 0;
    for (char *c = s.body; c && s.count < MAXFIELDS; c = strchr(c, ','))
    {
        if (*c == ',')
        {
            *c++ = 0;
        }
        s.off[s.count++] = (int)(c - s.body);
    }
#define F(i) ((i) < s.count ? s.body + s.off[i] : "")
    add_event(p, out, EV_GENERIC, T_SENTENCE, &s, sizeof s);
    type = strlen(s.body) >= 3 ? s.body + strlen(s.body) - 3 : "";
    if (!strcmp(type, "GGA"))
    {
        utc_time(&p->fix, F(1));
        position(p, F(2), F(3), F(4), F(5));
        p->fix.type = atoi(F(6));
        p->fix.pos.alt = atof(F(9));
        p->have_fix = 1;
        add_event(p, out, EV_GPSFIX, T_FIX, &p->fix, sizeof p->fix);
    }
    else if (!strcmp(type, "RMC"))
    {
        const char *date = F(9);
        utc_time(&p->fix, F(1));
        position(p, F(3), F(4), F(5), F(6));
        p->fix.type = F(2)[0] == 'A' ? (p->fix.type ? p->fix.type : 1) : 0;
        if (strlen(date) == 6)
        {
            p->fix.day = (short)((date[0] - '0') * 10 + date[1] - '0');
            p->fix.month = (short)((date[2] - '0') * 10 + date[3] - '0');
            p->fix.year = (short)atoi(date + 4);
            p->fix.year += p->fix.year < 80 ? 2000 : 1900;
        }
        p->move.knots = atof(F(7));
        p->move.heading = atof(F(8));
        p->move.magvar = F(11)[0] == 'W' ? -atof(F(10)) : atof(F(10));
        p->have_fix = p->have_move = 1;
        add_event(p, out, EV_GPSFIX, T_FIX, &p->fix, sizeof p->fix);
        add_event(p, out, EV_MOVEMENT, T_MOVEMENT, &p->move, sizeof p->move);
    }
    else if (!strcmp(type, "VTG"))
    {
        p->move.heading = atof(F(1));
        p->move.knots = atof(F(5));
        p->have_move = 1;
        add_event(p, out, EV_MOVEMENT, T_MOVEMENT, &p->move, sizeof p->move);
    }
    else if (!strcmp(type, "GSA"))
    {
        p->quality.pdop = atof(F(15));
        p->quality.hdop = atof(F(16));
        p->quality.vdop = atof(F(17));
        p->have_quality = 1;
        add_event(p, out, EV_QUALITY, T_QUALITY, &p->quality, sizeof p->quality);
    }
    else if (!strcmp(type, "GSV"))
    {
        if (atoi(F(2)) == 1)
        {
            p->pending.count = 0;
        }
        for (int i = 4; i < s.count && F(i)[0] && p->pending.count < MAXSATS; i += 4)
        {
            sat_t *sat = &p->pending.sat[p->pending.count++];
            sat->id = (short)atoi(F(i));
            sat->elevation = (short)atoi(F(i + 1));
            sat->azimuth = (short)atoi(F(i + 2));
            sat->snr = (short)atoi(F(i + 3));
        }
        if (atoi(F(2)) == atoi(F(1)))
        {
            p->sats = p->pending;
            p->have_sats = 1;
            add_event(p, out, EV_SATELLITES, T_SATELLITES, &p->sats, sizeof p->sats);
        }
    }
#undef F
    pthread_cond_broadcast(&p->changed);
}

void NmeaParser_Parse(int h, const char *sentence)
{
    obj_t *o = use(h, T_PARSER);
    outcome_t out;
    if (!o)
    {
        return;
    }
    pthread_mutex_lock(&o->u.parser.mu);
    parse(&o->u.parser, sentence, &out);
    pthread_mutex_unlock(&o->u.parser.mu);
    if (out.errnum)
    {
        set_err(o, out.errnum, "%s", out.errmsg);
    }
    deliver(&o->u.parser, &out);
}

void NmeaParser_SetCallbackHWND(int h, void *hwnd)
{
    obj_t *o = use(h, T_PARSER);
    if (o)
    {
        o->u.parser.hwnd = (hwnd_t)hwnd;
    }
}

void NmeaParser_SetNoEvents(int h, int v)
{
    obj_t *o = use(h, T_PARSER);
    if (o)
    {
        o->u.parser.noevents = v;
    }
}

void NmeaParser_SetGpsDatum(int h, short v)
{
    obj_t *o = use(h, T_PARSER);
    if (o && v != 0)
    {
        set_err(o, 21, "datum %d is not supported: 0 (WGS 84) only", v);
    }
    else if (o)
    {
        o->u.parser.datum = v;
    }
}

/* the latest data of one kind, waiting up to timeout ms for it to come; 0 when none came */
static int latest(int h, int timeout, int kind, int fixtype)
{
    obj_t *o = use(h, T_PARSER);
    parser_t *p = o ? &o->u.parser : NULL;
    struct timespec until;
    int r = 0;
    if (!p)
    {
        return 0;
    }
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += timeout / 1000;
    until.tv_nsec += (long)(timeout % 1000) * 1000000L;
    if (until.tv_nsec >= 1000000000L)
    {
        until.tv_sec++;
        until.tv_nsec -= 1000000000L;
    }
    else if (until.tv_nsec < 0)
    {
        until.tv_sec--;
        until.tv_nsec += 1000000000L;
    }
    pthread_mutex_lock(&p->mu);
    for (;;)
    {
        if (kind == T_FIX && p->have_fix && p->fix.type >= fixtype)
        {
            r = new_copy(T_FIX, &p->fix, sizeof p->fix);
        }
        else if (kind == T_SATELLITES && p->have_sats)
        {
            r = new_copy(T_SATELLITES, &p->sats, sizeof p->sats);
        }
        else if (kind == T_MOVEMENT && p->have_move)
        {
            r = new_copy(T_MOVEMENT, &p->move, sizeof p->move);
        }
        else if (kind == T_QUALITY && p->have_quality)
        {
            r = new_copy(T_QUALITY, &p->quality, sizeof p->quality);
        }
        if (r || pthread_cond_timedwait(&p->changed, &p->mu, &until) == ETIMEDOUT)
        {
            break;
        }
    }
    pthread_mutex_unlock(&p->mu);
    return r;
}

int NmeaParser_GetGpsFix(int h, int timeout, short fixtype) { return latest(h, timeout, T_FIX, fixtype); }
int NmeaParser_GetSatellites(int h, int timeout) { return latest(h, timeout, T_SATELLITES, 0); }
int NmeaParser_GetMovement(int h, int timeout) { return latest(h, timeout, T_MOVEMENT, 0); }
int NmeaParser_GetQuality(int h, int timeout) { return latest(h, timeout, T_QUALITY, 0); }

/* ---------------------------------------------------------------- the serial port */

int NmeaParser_GetComStatus(int h)
{
    obj_t *o = use(h, T_PARSER);
    com_t com;
    if (!o)
    {
        return 0;
    }
    pthread_mutex_lock(&o->u.parser.mu);
    com = o->u.parser.com;
    pthread_mutex_unlock(&o->u.parser.mu);
    return new_copy(T_COMSTATUS, &com, sizeof com);
}

void NmeaParser_SetComPort(int h, short v)
{
    obj_t *o = use(h, T_PARSER);
    if (o)
    {
        o->u.parser.com.port = v;
    }
}

void NmeaParser_SetBaudRate(int h, int v)
{
    obj_t *o = use(h, T_PARSER);
    if (o)
    {
        o->u.parser.com.baud = v;
    }
}

static void com_status(parser_t *p, int valid)
{
    outcome_t out;
    memset(&out, 0, sizeof out);
    pthread_mutex_lock(&p->mu);
    p->com.valid = valid;
    add_event(p, &out, EV_COMSTATUS, T_COMSTATUS, &p->com, sizeof p->com);
    pthread_mutex_unlock(&p->mu);
    deliver(p, &out);
}

/* reads NMEA lines from the port and handles each as Parse does; a bad line is skipped */
static void *read_port(void *arg)
{
    parser_t *p = arg;
    char line[MAXLINE * 2];
    int len = 0;
    while (p->running)
    {
        struct pollfd pfd = { p->fd, POLLIN, 0 };
        char c;
        if (poll(&pfd, 1, 100) <= 0 || read(p->fd, &c, 1) != 1)
        {
            continue;
        }
        if (c != '\n' && len < (int)sizeof line - 1)
        {
            line[len++] = c;
            continue;
        }
        line[len] = 0;
        len = 0;
        outcome_t out;
        pthread_mutex_lock(&p->mu);
        parse(p, line, &out);
        pthread_mutex_unlock(&p->mu);
        if (!out.errnum && !p->com.valid)
        {
            com_status(p, 1);
        }
        deliver(p, &out);
    }
    return NULL;
}

static speed_t baud_code(int baud)
{
    static const int rates[] = { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };
    static const speed_t codes[] = { B1200, B2400, B4800, B9600, B19200, B38400, B57600, B115200 };
    for (int i = 0; i < 8; i++)
    {
        if (rates[i] == baud)
        {
            return codes[i];
        }
    }
    return B4800;
}

static void set_port(obj_t *o, int on)
{
    parser_t *p = &o->u.parser;
    if (on && p->fd < 0)
    {
        char name[32];
        struct termios tio;
        snprintf(name, sizeof name, "GPSLIBCE_COM%d", p->com.port);
        const char *path = getenv(name);
        if (!path)
        {
            set_err(o, 10, "COM%d has no device: set %s to its path", p->com.port, name);
            return;
        }
        p->fd = open(path, O_RDWR | O_NOCTTY | O_NONBLOCK);
        if (p->fd < 0)
        {
            set_err(o, 11, "cannot open COM%d (%s): %s", p->com.port, path, strerror(errno));
            return;
        }
        if (tcgetattr(p->fd, &tio) == 0)
        {
            cfmakeraw(&tio);
            cfsetspeed(&tio, baud_code(p->com.baud));
            tcsetattr(p->fd, TCSANOW, &tio);
        }
        p->running = 1;
        pthread_create(&p->reader, NULL, read_port, p);
        com_status(p, 0);
    }
    else if (!on && p->fd >= 0)
    {
        p->running = 0;
        if (pthread_equal(pthread_self(), p->reader))
        {
            pthread_detach(p->reader);
        }
        else
        {
            pthread_join(p->reader, NULL);
        }
        close(p->fd);
        p->fd = -1;
        p->com.valid = 0;
    }
}

void NmeaParser_SetPortEnabled(int h, int v)
{
    obj_t *o = use(h, T_PARSER);
    if (o)
    {
        set_port(o, v);
    }
}

void NmeaParser_WriteData(int h, const uint16_t *data, short len)
{
    obj_t *o = use(h, T_PARSER);
    char buf[4096];
    int n = 0;
    if (!o)
    {
        return;
    }
    if (o->u.parser.fd < 0)
    {
        set_err(o, 12, "the port is not open");
        return;
    }
    for (; n < len && n < (int)sizeof buf; n++)
    {
        buf[n] = (char)data[n];
    }
    if (write(o->u.parser.fd, buf, n) != n)
    {
        set_err(o, 13, "cannot write to COM%d: %s", o->u.parser.com.port, strerror(errno));
    }
}
