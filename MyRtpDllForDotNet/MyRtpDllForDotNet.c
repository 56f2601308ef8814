/*
 * MyRtpDllForDotNet: RTP (version 2) sessions over UDP for the MyRtp wrappers.
 * One session binds one UDP port, sends each block as one RTP packet (12-byte header with
 * sequence number, timestamp and the session's SSRC) to every destination, and keeps the
 * packets it takes in per source (SSRC) until they are read.
 */
#include <arpa/inet.h>
#include <fcntl.h>
#include <netinet/in.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define RTP_HEADER 12
#define MAX_PACKET 65536

struct packet {
	struct packet *next;
	unsigned int length;
	unsigned char payload[];
};

struct source {
	unsigned int ssrc;
	struct packet *first, *last;
};

struct destination {
	struct sockaddr_in address;
};

struct myrtp {
	int socket;
	unsigned int ssrc;
	unsigned short sequence;
	unsigned int timestamp;
	struct destination *destinations;
	int destination_count;
	struct source *sources;
	int source_count;
	int current;
};

int add(int a, int b)
{
	return a + b;
}

void *createMyRtp(unsigned short portbase)
{
	struct sockaddr_in local;
	struct myrtp *rtp = calloc(1, sizeof(struct myrtp));
	if (rtp == NULL)
		return NULL;
	rtp->socket = socket(AF_INET, SOCK_DGRAM, 0);
	memset(&local, 0, sizeof(local));
	local.sin_family = AF_INET;
	local.sin_addr.s_addr = htonl(INADDR_ANY);
	local.sin_port = htons(portbase);
	if (rtp->socket < 0 || bind(rtp->socket, (struct sockaddr *)&local, sizeof(local)) < 0) {
		if (rtp->socket >= 0)
			close(rtp->socket);
		free(rtp);
		return NULL;
	}
	fcntl(rtp->socket, F_SETFL, fcntl(rtp->socket, F_GETFL) | O_NONBLOCK);
	srand((unsigned int)time(NULL) ^ (unsigned int)(size_t)rtp ^ portbase);
	rtp->ssrc = ((unsigned int)rand() << 16) ^ (unsigned int)rand();
	rtp->sequence = (unsigned short)rand();
	rtp->timestamp = (unsigned int)rand();
	rtp->current = -1;
	return rtp;
}

int addDestination(void *session, const char *ip, unsigned short port)
{
	struct myrtp *rtp = session;
	struct destination *grown;
	struct sockaddr_in address;
	memset(&address, 0, sizeof(address));
	address.sin_family = AF_INET;
	address.sin_port = htons(port);
	if (inet_pton(AF_INET, ip, &address.sin_addr) != 1)
		return -1;
	grown = realloc(rtp->destinations, (rtp->destination_count + 1) * sizeof(struct destination));
	if (grown == NULL)
		return -1;
	rtp->destinations = grown;
	rtp->destinations[rtp->destination_count++].address = address;
	return 0;
}

int sendData(void *session, const unsigned char *data, int length)
{
	struct myrtp *rtp = session;
	unsigned char *packet;
	int i, result = 0;
	if (length < 0 || length > MAX_PACKET - RTP_HEADER)
		return -1;
	packet = malloc(RTP_HEADER + length);
	if (packet == NULL)
		return -1;
	rtp->sequence++;
	rtp->timestamp += (unsigned int)length;
	packet[0] = 0x80;	/* version 2, no padding, extension or CSRC */
	packet[1] = 0x00;	/* no marker, payload type 0 */
	packet[2] = rtp->sequence >> 8;
	packet[3] = rtp->sequence & 0xff;
	packet[4] = rtp->timestamp >> 24;
	packet[5] = (rtp->timestamp >> 16) & 0xff;
	packet[6] = (rtp->timestamp >> 8) & 0xff;
	packet[7] = rtp->timestamp & 0xff;
	packet[8] = rtp->ssrc >> 24;
	packet[9] = (rtp->ssrc >> 16) & 0xff;
	packet[10] = (rtp->ssrc >> 8) & 0xff;
	packet[11] = rtp->ssrc & 0xff;
	memcpy(packet + RTP_HEADER, data, length);
	for (i = 0; i < rtp->destination_count; i++) {
		if (sendto(rtp->socket, packet, RTP_HEADER + length, 0,
			   (struct sockaddr *)&rtp->destinations[i].address, sizeof(struct sockaddr_in)) < 0)
			result = -1;
	}
	free(packet);
	return result;
}

static struct source *find_source(struct myrtp *rtp, unsigned int ssrc)
{
	struct source *grown;
	int i;
	for (i = 0; i < rtp->source_count; i++)
		if (rtp->sources[i].ssrc == ssrc)
			return &rtp->sources[i];
	grown = realloc(rtp->sources, (rtp->source_count + 1) * sizeof(struct source));
	if (grown == NULL)
		return NULL;
	rtp->sources = grown;
	memset(&rtp->sources[rtp->source_count], 0, sizeof(struct source));
	rtp->sources[rtp->source_count].ssrc = ssrc;
	return &rtp->sources[rtp->source_count++];
}

/* Takes in every packet that has arrived, without blocking. */
int beginDataAccess(void *session)
{
	struct myrtp *rtp = session;
	unsigned char buffer[MAX_PACKET];
	ssize_t n;
	while ((n = recv(rtp->socket, buffer, sizeof(buffer), 0)) >= 0) {
		int header = RTP_HEADER + 4 * (buffer[0] & 0x0f);
		int length;
		struct source *source;
		struct packet *packet;
		if (n < RTP_HEADER || (buffer[0] >> 6) != 2)
			continue;
		if ((buffer[0] & 0x10) && n >= header + 4)	/* header extension */
			header += 4 + 4 * ((buffer[header + 2] << 8) | buffer[header + 3]);
		length = (int)n - header;
		if ((buffer[0] & 0x20) && length > 0)	/* padding */
			length -= buffer[n - 1];
		if (length < 0)
			continue;
		source = find_source(rtp, ((unsigned int)buffer[8] << 24) | (buffer[9] << 16) | (buffer[10] << 8) | buffer[11]);
		packet = malloc(sizeof(struct packet) + length);
		if (source == NULL || packet == NULL) {
			free(packet);
			continue;
		}
		packet->next = NULL;
		packet->length = length;
		memcpy(packet->payload, buffer + header, length);
		if (source->last)
			source->last->next = packet;
		else
			source->first = packet;
		source->last = packet;
	}
	return 0;
}

static int goto_source_with_data(struct myrtp *rtp, int from)
{
	for (rtp->current = from; rtp->current < rtp->source_count; rtp->current++)
		if (rtp->sources[rtp->current].first != NULL)
			return 1;
	rtp->current = -1;
	return 0;
}

int gotoFirstSourceWithData(void *session)
{
	return goto_source_with_data(session, 0);
}

int gotoNextSourceWithData(void *session)
{
	struct myrtp *rtp = session;
	if (rtp->current < 0)
		return 0;
	return goto_source_with_data(rtp, rtp->current + 1);
}

/* Copies the next payload of the current source into data; its length, 0 when there is none. */
unsigned int receiveData(void *session, unsigned char *data)
{
	struct myrtp *rtp = session;
	struct source *source;
	struct packet *packet;
	unsigned int length;
	if (rtp->current < 0)
		return 0;
	source = &rtp->sources[rtp->current];
	packet = source->first;
	if (packet == NULL)
		return 0;
	source->first = packet->next;
	if (source->first == NULL)
		source->last = NULL;
	length = packet->length;
	memcpy(data, packet->payload, length);
	free(packet);
	return length;
}

int endDataAccess(void *session)
{
	(void)session;
	return 0;
}

void destroyMyRtp(void *session)
{
	struct myrtp *rtp = session;
	int i;
	for (i = 0; i < rtp->source_count; i++) {
		while (rtp->sources[i].first) {
			struct packet *next = rtp->sources[i].first->next;
			free(rtp->sources[i].first);
			rtp->sources[i].first = next;
		}
	}
	close(rtp->socket);
	free(rtp->sources);
	free(rtp->destinations);
	free(rtp);
}
