/* Stand-in for the Windows ACM codec library (Msacm32.dll), built as libMsacm32.so for Mono.
 * Only the calls NAudio's AcmMp3FrameDecompressor makes; the MP3 frames are decoded for real
 * by libmpg123. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <mpg123.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_ERROR 1
#define MMSYSERR_INVALPARAM 11
#define ACMERR_NOTPOSSIBLE 512
#define ACM_STREAMCONVERTF_START 0x10
#define ACM_STREAMSIZEF_DESTINATION 1
#define ACMSTREAMHEADER_STATUSF_DONE 0x10000
#define ACMSTREAMHEADER_STATUSF_PREPARED 0x20000
#define WAVE_FORMAT_PCM 1
#define WAVE_FORMAT_MPEGLAYER3 0x55
/* PCM out of one MP3 byte at most: 1152 samples of 2 channels from a 96-byte frame is 48 */
#define MAX_RATIO 64

#include "../mmreg.h"

typedef struct {
    uint32_t cbStruct, fdwStatus;
    intptr_t dwUser;
    uint8_t *pbSrc;
    uint32_t cbSrcLength, cbSrcLengthUsed;
    intptr_t dwSrcUser;
    uint8_t *pbDst;
    uint32_t cbDstLength, cbDstLengthUsed;
    intptr_t dwDstUser;
} ACMSTREAMHEADER;

typedef struct {
    mpg123_handle *mh;
    long rate;
    int channels;
} STREAM;

static void pcm_format(const WAVEFORMATEX *src, WAVEFORMATEX *dst)
{
    dst->wFormatTag = WAVE_FORMAT_PCM;
    dst->nChannels = src->nChannels;
    dst->nSamplesPerSec = src->nSamplesPerSec;
    dst->wBitsPerSample = 16;
    dst->nBlockAlign = 2 * src->nChannels;
    dst->nAvgBytesPerSec = dst->nBlockAlign * src->nSamplesPerSec;
    dst->cbSize = 0;
}

int acmFormatSuggest(intptr_t had, WAVEFORMATEX *src, WAVEFORMATEX *dst, uint32_t cbwfxDst, uint32_t flags)
{
    if (src == NULL || dst == NULL || cbwfxDst < sizeof(WAVEFORMATEX)) return MMSYSERR_INVALPARAM;
    if (src->wFormatTag != WAVE_FORMAT_MPEGLAYER3) return ACMERR_NOTPOSSIBLE;
    pcm_format(src, dst);
    return MMSYSERR_NOERROR;
}

static int open_decoder(STREAM *s)
{
    int err;
    if (s->mh) mpg123_delete(s->mh);
    s->mh = mpg123_new(NULL, &err);
    if (s->mh == NULL) return MMSYSERR_ERROR;
    mpg123_param(s->mh, MPG123_FLAGS, MPG123_QUIET, 0);
    mpg123_format_none(s->mh);
    if (mpg123_format(s->mh, s->rate, s->channels == 1 ? MPG123_MONO : MPG123_STEREO, MPG123_ENC_SIGNED_16) != MPG123_OK
        || mpg123_open_feed(s->mh) != MPG123_OK) return MMSYSERR_ERROR;
    return MMSYSERR_NOERROR;
}

int acmStreamOpen(intptr_t *phas, intptr_t had, WAVEFORMATEX *src, WAVEFORMATEX *dst, void *filter,
                  intptr_t callback, intptr_t instance, uint32_t flags)
{
    STREAM *s;
    if (src == NULL || dst == NULL || phas == NULL) return MMSYSERR_INVALPARAM;
    if (src->wFormatTag != WAVE_FORMAT_MPEGLAYER3 || dst->wFormatTag != WAVE_FORMAT_PCM || dst->wBitsPerSample != 16
        || dst->nChannels != src->nChannels || dst->nSamplesPerSec != src->nSamplesPerSec) return ACMERR_NOTPOSSIBLE;
    mpg123_init();
    s = calloc(1, sizeof(STREAM));
    s->rate = src->nSamplesPerSec;
    s->channels = src->nChannels;
    if (open_decoder(s) != MMSYSERR_NOERROR)
    {
        if (s->mh) mpg123_delete(s->mh);
        free(s);
        return MMSYSERR_ERROR;
    }
    *phas = (intptr_t)s;
    return MMSYSERR_NOERROR;
}

int acmStreamSize(intptr_t has, uint32_t cbInput, uint32_t *pdwOutputBytes, uint32_t flags)
{
    if (has == 0 || pdwOutputBytes == NULL) return MMSYSERR_INVALPARAM;
    *pdwOutputBytes = (flags & ACM_STREAMSIZEF_DESTINATION) ? cbInput / MAX_RATIO : cbInput * MAX_RATIO;
    return MMSYSERR_NOERROR;
}

int acmStreamPrepareHeader(intptr_t has, ACMSTREAMHEADER *h, uint32_t flags)
{
    if (has == 0 || h == NULL) return MMSYSERR_INVALPARAM;
    h->fdwStatus |= ACMSTREAMHEADER_STATUSF_PREPARED;
    return MMSYSERR_NOERROR;
}

int acmStreamUnprepareHeader(intptr_t has, ACMSTREAMHEADER *h, uint32_t flags)
{
    if (has == 0 || h == NULL) return MMSYSERR_INVALPARAM;
    h->fdwStatus &= ~ACMSTREAMHEADER_STATUSF_PREPARED;
    return MMSYSERR_NOERROR;
}

/* Feeds the source bytes to the decoder and hands back all the PCM it gives */
int acmStreamConvert(intptr_t has, ACMSTREAMHEADER *h, uint32_t flags)
{
    STREAM *s = (STREAM *)has;
    size_t done;
    int ret;
    const unsigned char *in;
    size_t insize;
    if (s == NULL || h == NULL) return MMSYSERR_INVALPARAM;
    /* A new start (after a reposition) drops what the decoder held of the old position */
    if ((flags & ACM_STREAMCONVERTF_START) && open_decoder(s) != MMSYSERR_NOERROR) return MMSYSERR_ERROR;
    h->cbDstLengthUsed = 0;
    in = h->pbSrc;
    insize = h->cbSrcLength;
    do
    {
        ret = mpg123_decode(s->mh, in, insize, h->pbDst + h->cbDstLengthUsed, h->cbDstLength - h->cbDstLengthUsed, &done);
        in = NULL;
        insize = 0;
        h->cbDstLengthUsed += done;
    } while ((ret == MPG123_OK || ret == MPG123_NEW_FORMAT) && h->cbDstLengthUsed < h->cbDstLength);
    if (ret == MPG123_ERR) return MMSYSERR_ERROR;
    h->cbSrcLengthUsed = h->cbSrcLength;
    h->fdwStatus |= ACMSTREAMHEADER_STATUSF_DONE;
    return MMSYSERR_NOERROR;
}

int acmStreamReset(intptr_t has, uint32_t flags)
{
    if (has == 0) return MMSYSERR_INVALPARAM;
    return open_decoder((STREAM *)has);
}

int acmStreamClose(intptr_t has, uint32_t flags)
{
    STREAM *s = (STREAM *)has;
    if (s == NULL) return MMSYSERR_INVALPARAM;
    mpg123_delete(s->mh);
    free(s);
    return MMSYSERR_NOERROR;
}
