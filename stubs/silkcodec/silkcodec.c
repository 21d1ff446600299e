/*
 * Stand-in for the native SILK v3 codec library (silkcodec) that SilkSharp calls. No registry
 * serves it as a library, so each call writes its input to a temporary file and hands the work on
 * to silk-wasm, run by node through silkcodec.js (SILKCODEC_SCRIPT, set when it is built).
 * silk-wasm chooses its own internal rate and bit rate and simulates no loss, so fsMaxInternal,
 * bitRate and loss are not applied.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/wait.h>

static int write_file(const char *path, const unsigned char *data, int length)
{
	FILE *file = fopen(path, "wb");
	if (!file)
		return -1;
	size_t written = fwrite(data, 1, length, file);
	fclose(file);
	return written == (size_t)length ? 0 : -1;
}

static int read_file(const char *path, unsigned char **data, int *length)
{
	FILE *file = fopen(path, "rb");
	if (!file)
		return -1;
	fseek(file, 0, SEEK_END);
	*length = (int)ftell(file);
	fseek(file, 0, SEEK_SET);
	*data = malloc(*length > 0 ? *length : 1);
	size_t got = fread(*data, 1, *length, file);
	fclose(file);
	if (got == (size_t)*length)
		return 0;
	free(*data);
	return -1;
}

/* Runs silkcodec.js on the input and reads what it wrote; 0 on success. */
static int run(const char *mode, const unsigned char *input, int inputLength, int rate, int tencent,
	unsigned char **output, int *outputLength)
{
	char in[] = "/tmp/silkcodec-in-XXXXXX", out[] = "/tmp/silkcodec-out-XXXXXX";
	char rateText[16], tencentText[2] = { tencent ? '1' : '0', 0 };
	int inFile = mkstemp(in), outFile = mkstemp(out), result = -1, status;
	if (inFile < 0 || outFile < 0)
		return -1;
	close(inFile);
	close(outFile);
	snprintf(rateText, sizeof rateText, "%d", rate);
	if (write_file(in, input, inputLength) == 0) {
		pid_t pid = fork();
		if (pid == 0) {
			execlp("node", "node", SILKCODEC_SCRIPT, mode, in, out, rateText, tencentText, (char *)NULL);
			_exit(127);
		}
		if (pid > 0 && waitpid(pid, &status, 0) == pid && WIFEXITED(status))
			result = WEXITSTATUS(status);
		if (result == 0)
			result = read_file(out, output, outputLength);
	}
	unlink(in);
	unlink(out);
	return result;
}

int silk_decode(const unsigned char *silk, int silkLength, int fsApi, float loss,
	unsigned char **pcm, int *pcmLength)
{
	(void)loss;
	return run("decode", silk, silkLength, fsApi, 0, pcm, pcmLength);
}

int silk_encode(const unsigned char *pcm, int pcmLength, int fsApi, int fsMaxInternal, int bitRate,
	int tencent, unsigned char **silk, int *silkLength)
{
	(void)fsMaxInternal;
	(void)bitRate;
	return run("encode", pcm, pcmLength, fsApi, tencent, silk, silkLength);
}

void silk_free(unsigned char *buffer)
{
	free(buffer);
}
