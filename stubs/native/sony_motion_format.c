/* Stands in for the native sony_motion_format library, which cannot be had here. It writes and
 * reads packets in the box layout of Sony.SMF.DotNet (a little-endian int32 payload size, four
 * ASCII type characters, then the payload), so either side reads what the other writes.
 * What it hands out it owns, and it reuses that memory on its next call. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FORMAT_TYPE_NAME "sony motion format"
#define FORMAT_VERSION 0
#define TRANSFORM_FLOATS 7 /* rotation x, y, z, w, then position x, y, z */

static uint8_t *out_bytes;
static int out_size, out_capacity;

static int joint_count, joint_capacity;
static int32_t *joint_ids, *parent_ids;
static float *transforms[TRANSFORM_FLOATS];

/* ---- writing ---- */

static void put(const void *data, int size)
{
    if (out_size + size > out_capacity) {
        out_capacity = (out_size + size) * 2;
        out_bytes = realloc(out_bytes, out_capacity);
    }
    memcpy(out_bytes + out_size, data, size);
    out_size += size;
}

/* Starts a box and returns where its size goes; end_box fills that in. */
static int begin_box(const char *type)
{
    int at = out_size;
    int32_t size = 0;
    put(&size, 4);
    put(type, 4);
    return at;
}

static void end_box(int at)
{
    int32_t size = out_size - at - 8;
    memcpy(out_bytes + at, &size, 4);
}

static void put_box(const char *type, const void *data, int size)
{
    int at = begin_box(type);
    put(data, size);
    end_box(at);
}

/* "192.168.1.1" is 192168001001: three decimal digits an octet. */
static uint64_t ip_to_ulong(const char *ip)
{
    unsigned a, b, c, d;
    if (ip == NULL || sscanf(ip, "%u.%u.%u.%u", &a, &b, &c, &d) != 4) return 0;
    return a * 1000000000ULL + b * 1000000ULL + c * 1000ULL + d;
}

static void put_head_and_sender(const char *sender_ip, int sender_port)
{
    uint8_t version = FORMAT_VERSION;
    uint64_t ip = ip_to_ulong(sender_ip);
    uint16_t port = (uint16_t)sender_port;
    out_size = 0;
    int head = begin_box("head");
    put_box("ftyp", FORMAT_TYPE_NAME, strlen(FORMAT_TYPE_NAME));
    put_box("vrsn", &version, 1);
    end_box(head);
    int sndf = begin_box("sndf");
    put_box("ipad", &ip, 8);
    put_box("rcvp", &port, 2);
    end_box(sndf);
}

static void put_transform(int i, const float *rx, const float *ry, const float *rz, const float *rw,
                          const float *px, const float *py, const float *pz)
{
    float transform[TRANSFORM_FLOATS] = { rx[i], ry[i], rz[i], rw[i], px[i], py[i], pz[i] };
    put_box("tran", transform, sizeof transform);
}

void ConvertSkeletonDefinitionToBytes(const char *sender_ip, int sender_port, int size,
    const int32_t *ids, const int32_t *parents,
    const float *rx, const float *ry, const float *rz, const float *rw,
    const float *px, const float *py, const float *pz,
    int *converted_bytes_size, uint8_t **converted_bytes)
{
    put_head_and_sender(sender_ip, sender_port);
    int skdf = begin_box("skdf");
    int bons = begin_box("bons");
    for (int i = 0; i < size; i++) {
        int16_t id = (int16_t)ids[i], parent = (int16_t)parents[i];
        int bndt = begin_box("bndt");
        put_box("bnid", &id, 2);
        put_box("pbid", &parent, 2);
        put_transform(i, rx, ry, rz, rw, px, py, pz);
        end_box(bndt);
    }
    end_box(bons);
    end_box(skdf);
    *converted_bytes_size = out_size;
    *converted_bytes = out_bytes;
}

void ConvertFrameDataToBytes(const char *sender_ip, int sender_port, int frame_number, float timestamp,
    int size, const int32_t *ids,
    const float *rx, const float *ry, const float *rz, const float *rw,
    const float *px, const float *py, const float *pz,
    int *converted_bytes_size, uint8_t **converted_bytes)
{
    int32_t number = frame_number;
    put_head_and_sender(sender_ip, sender_port);
    int fram = begin_box("fram");
    put_box("fnum", &number, 4);
    put_box("time", &timestamp, 4);
    int btrs = begin_box("btrs");
    for (int i = 0; i < size; i++) {
        int16_t id = (int16_t)ids[i];
        int btdt = begin_box("btdt");
        put_box("bnid", &id, 2);
        put_transform(i, rx, ry, rz, rw, px, py, pz);
        end_box(btdt);
    }
    end_box(btrs);
    end_box(fram);
    *converted_bytes_size = out_size;
    *converted_bytes = out_bytes;
}

/* ---- reading ---- */

/* Steps over the box at *at in data[0, size): 0 when it is cut short or runs past the end. */
static int next_box(const uint8_t *data, int size, int *at, const uint8_t **type,
                    const uint8_t **payload, int *payload_size)
{
    int32_t box_size;
    if (size - *at < 8) return 0;
    memcpy(&box_size, data + *at, 4);
    if (box_size < 0 || box_size > size - *at - 8) return 0;
    *type = data + *at + 4;
    *payload = data + *at + 8;
    *payload_size = box_size;
    *at += 8 + box_size;
    return 1;
}

/* Finds the first box of the type among the boxes of data[0, size), all of which must be whole. */
static int find_box(const uint8_t *data, int size, const char *type, const uint8_t **found, int *found_size)
{
    int is_found = 0;
    for (int at = 0; at < size;) {
        const uint8_t *box_type, *payload;
        int payload_size;
        if (!next_box(data, size, &at, &box_type, &payload, &payload_size)) return 0;
        if (!is_found && memcmp(box_type, type, 4) == 0) {
            *found = payload;
            *found_size = payload_size;
            is_found = 1;
        }
    }
    return is_found;
}

static int read_box(const uint8_t *data, int size, const char *type, void *value, int value_size)
{
    const uint8_t *found;
    int found_size;
    if (!find_box(data, size, type, &found, &found_size) || found_size != value_size) return 0;
    memcpy(value, found, value_size);
    return 1;
}

static int is_smf(int size, const uint8_t *bytes)
{
    const uint8_t *type, *head, *ftyp;
    int at = 0, head_size, ftyp_size;
    return next_box(bytes, size, &at, &type, &head, &head_size) && memcmp(type, "head", 4) == 0
        && find_box(head, head_size, "ftyp", &ftyp, &ftyp_size)
        && ftyp_size == (int)strlen(FORMAT_TYPE_NAME) && memcmp(ftyp, FORMAT_TYPE_NAME, ftyp_size) == 0;
}

/* An empty ipad box reads as 0. */
static int read_sender(int size, const uint8_t *bytes, uint64_t *ip, int *port)
{
    const uint8_t *sndf, *ipad;
    int sndf_size, ipad_size;
    uint16_t rcvp;
    if (!find_box(bytes, size, "sndf", &sndf, &sndf_size)
        || !find_box(sndf, sndf_size, "ipad", &ipad, &ipad_size) || (ipad_size != 0 && ipad_size != 8)
        || !read_box(sndf, sndf_size, "rcvp", &rcvp, 2)) return 0;
    if (ipad_size == 8) memcpy(ip, ipad, 8);
    *port = rcvp;
    return 1;
}

static int add_joint(const uint8_t *data, int size, int with_parent)
{
    int16_t id, parent = -1;
    float transform[TRANSFORM_FLOATS];
    if (!read_box(data, size, "bnid", &id, 2) || (with_parent && !read_box(data, size, "pbid", &parent, 2))
        || !read_box(data, size, "tran", transform, sizeof transform)) return 0;
    if (joint_count == joint_capacity) {
        joint_capacity = joint_capacity * 2 + 32;
        joint_ids = realloc(joint_ids, joint_capacity * sizeof *joint_ids);
        parent_ids = realloc(parent_ids, joint_capacity * sizeof *parent_ids);
        for (int k = 0; k < TRANSFORM_FLOATS; k++)
            transforms[k] = realloc(transforms[k], joint_capacity * sizeof *transforms[k]);
    }
    joint_ids[joint_count] = id;
    parent_ids[joint_count] = parent;
    for (int k = 0; k < TRANSFORM_FLOATS; k++) transforms[k][joint_count] = transform[k];
    joint_count++;
    return 1;
}

static int read_joints(const uint8_t *data, int size, const char *array_type, const char *joint_type, int with_parent)
{
    const uint8_t *array;
    int array_size;
    if (!find_box(data, size, array_type, &array, &array_size)) return 0;
    for (int at = 0; at < array_size;) {
        const uint8_t *type, *payload;
        int payload_size;
        if (!next_box(array, array_size, &at, &type, &payload, &payload_size)) return 0;
        if (memcmp(type, joint_type, 4) == 0 && !add_joint(payload, payload_size, with_parent)) return 0;
    }
    return 1;
}

static int decode_skeleton(int size, const uint8_t *bytes, uint64_t *ip, int *port)
{
    const uint8_t *skdf;
    int skdf_size;
    *ip = 0;
    *port = 0;
    joint_count = 0;
    return is_smf(size, bytes) && read_sender(size, bytes, ip, port)
        && find_box(bytes, size, "skdf", &skdf, &skdf_size)
        && read_joints(skdf, skdf_size, "bons", "bndt", 1);
}

static int decode_frame(int size, const uint8_t *bytes, uint64_t *ip, int *port, int *frame_number, float *timestamp)
{
    const uint8_t *fram;
    int fram_size;
    int32_t number = 0;
    *ip = 0;
    *port = 0;
    *timestamp = 0;
    joint_count = 0;
    int ok = is_smf(size, bytes) && read_sender(size, bytes, ip, port)
        && find_box(bytes, size, "fram", &fram, &fram_size)
        && read_box(fram, fram_size, "fnum", &number, 4) && read_box(fram, fram_size, "time", timestamp, 4)
        && read_joints(fram, fram_size, "btrs", "btdt", 0);
    *frame_number = number;
    return ok;
}

int IsSmfBytes(int bytes_size, const uint8_t *bytes)
{
    return is_smf(bytes_size, bytes);
}

int IsSkeletonDefinitionBytes(int bytes_size, const uint8_t *bytes)
{
    uint64_t ip;
    int port;
    return decode_skeleton(bytes_size, bytes, &ip, &port);
}

int IsFrameDataBytes(int bytes_size, const uint8_t *bytes)
{
    uint64_t ip;
    int port, frame_number;
    float timestamp;
    return decode_frame(bytes_size, bytes, &ip, &port, &frame_number, &timestamp);
}

static void hand_out_transforms(float **rx, float **ry, float **rz, float **rw, float **px, float **py, float **pz)
{
    *rx = transforms[0]; *ry = transforms[1]; *rz = transforms[2]; *rw = transforms[3];
    *px = transforms[4]; *py = transforms[5]; *pz = transforms[6];
}

/* On failure, size is 0. */
int ConvertBytesToSkeletonDefinition(int bytes_size, const uint8_t *bytes,
    uint64_t *sender_ip, int *sender_port, int *size, int32_t **ids, int32_t **parents,
    float **rx, float **ry, float **rz, float **rw, float **px, float **py, float **pz)
{
    int ok = decode_skeleton(bytes_size, bytes, sender_ip, sender_port);
    *size = ok ? joint_count : 0;
    *ids = joint_ids;
    *parents = parent_ids;
    hand_out_transforms(rx, ry, rz, rw, px, py, pz);
    return ok;
}

int ConvertBytesToFrameData(int bytes_size, const uint8_t *bytes,
    uint64_t *sender_ip, int *sender_port, int *frame_number, float *timestamp, int *size, int32_t **ids,
    float **rx, float **ry, float **rz, float **rw, float **px, float **py, float **pz)
{
    int ok = decode_frame(bytes_size, bytes, sender_ip, sender_port, frame_number, timestamp);
    *size = ok ? joint_count : 0;
    *ids = joint_ids;
    hand_out_transforms(rx, ry, rz, rw, px, py, pz);
    return ok;
}
