/*
 * Stand-in for the memory profiler's native callback library (ProfilerCallBack), which the
 * profiler supplies and these machines lack. It exports the entry points that the library's
 * DllImports name, counts collections and snapshots, and answers each assertion from the type keys
 * listed in PROFILERCALLBACK_LIVE_TYPES (';'-separated), since it cannot see the managed heap.
 * Each call that brings data writes one line to the file named by PROFILERCALLBACK_LOG, else to
 * stderr. Build: cc -shared -fPIC -o libProfilerCallBack.so ProfilerCallBack.c -lpthread
 */
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

typedef struct
{
	char *assertionText;
	char *typesText;
	int callStackId;
} Leak;

static pthread_mutex_t mutex = PTHREAD_MUTEX_INITIALIZER;
static int gcCount, lastSnapShotId, lastCallStackId;
static Leak *leaks;
static int leakCount;

/* Converts NUL-terminated UTF-16 to a new UTF-8 string; null becomes "". */
static char *ToUtf8( const char16_t *s )
{
	size_t n = 0;
	while( s && s[n] )
		n++;
	char *out = malloc( n * 3 + 1 ), *p = out;
	for( size_t i = 0; i < n; i++ )
	{
		unsigned long c = s[i];
		if( c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000 )
			c = 0x10000 + ( ( c - 0xD800 ) << 10 ) + ( s[++i] - 0xDC00 );
		if( c < 0x80 )
			*p++ = (char)c;
		else if( c < 0x800 )
		{
			*p++ = (char)( 0xC0 | c >> 6 );
			*p++ = (char)( 0x80 | ( c & 0x3F ) );
		}
		else if( c < 0x10000 )
		{
			*p++ = (char)( 0xE0 | c >> 12 );
			*p++ = (char)( 0x80 | ( c >> 6 & 0x3F ) );
			*p++ = (char)( 0x80 | ( c & 0x3F ) );
		}
		else
		{
			*p++ = (char)( 0xF0 | c >> 18 );
			*p++ = (char)( 0x80 | ( c >> 12 & 0x3F ) );
			*p++ = (char)( 0x80 | ( c >> 6 & 0x3F ) );
			*p++ = (char)( 0x80 | ( c & 0x3F ) );
		}
	}
	*p = '\0';
	return out;
}

/* Appends one line to PROFILERCALLBACK_LOG, or writes it to stderr. Called with the mutex held. */
static void WriteLine( const char *format, ... )
{
	const char *path = getenv( "PROFILERCALLBACK_LOG" );
	FILE *f = path && *path ? fopen( path, "a" ) : NULL;
	va_list args;
	va_start( args, format );
	fputs( "[ProfilerCallBack] ", f ? f : stderr );
	vfprintf( f ? f : stderr, format, args );
	fputc( '\n', f ? f : stderr );
	va_end( args );
	if( f )
		fclose( f );
}

/* Joins the key list with "; ", the form PROFILERCALLBACK_LIVE_TYPES takes. */
static char *JoinKeys( const char16_t *types )
{
	size_t size = 1;
	char *joined = calloc( 1, 1 );
	for( const char16_t *t = types; t && *t; )
	{
		char *k = ToUtf8( t );
		size += strlen( k ) + 2;
		joined = realloc( joined, size );
		if( joined[0] )
			strcat( joined, "; " );
		strcat( joined, k );
		free( k );
		while( *t++ )
			;
	}
	return joined;
}

/* Whether the entry's n bytes are one of the keys that JoinKeys joined. */
static int InKeys( const char *keys, const char *entry, size_t n )
{
	for( const char *k = keys; *k; )
	{
		const char *end = strstr( k, "; " );
		size_t len = end ? (size_t)( end - k ) : strlen( k );
		if( len == n && strncmp( k, entry, n ) == 0 )
			return 1;
		k = end ? end + 2 : k + len;
	}
	return 0;
}

int IsProfilerActive( void )
{
	return 1;
}

int CollectFastSnapShot( void )
{
	pthread_mutex_lock( &mutex );
	gcCount++;
	int id = ++lastSnapShotId;
	pthread_mutex_unlock( &mutex );
	return id;
}

int GetGcCount( void )
{
	pthread_mutex_lock( &mutex );
	int count = gcCount;
	pthread_mutex_unlock( &mutex );
	return count;
}

void ReleaseSnapShot( int snapShotId )
{
	/* Fast snapshots hold no data here, so there is nothing to free. */
	(void)snapShotId;
}

int CollectFullSnapShot( const char16_t *name )
{
	char *n = ToUtf8( name );
	pthread_mutex_lock( &mutex );
	int count = ++gcCount;
	WriteLine( "CollectFullSnapShot name=[%s] gcCount=%d", n, count );
	pthread_mutex_unlock( &mutex );
	free( n );
	return count;
}

void AddRealTimeCommentCore( const char16_t *comment )
{
	char *c = ToUtf8( comment );
	pthread_mutex_lock( &mutex );
	WriteLine( "AddRealTimeComment [%s]", c );
	pthread_mutex_unlock( &mutex );
	free( c );
}

int GetCallStackId( void )
{
	pthread_mutex_lock( &mutex );
	int id = ++lastCallStackId;
	pthread_mutex_unlock( &mutex );
	return id;
}

/* except=0: fails when a given key is live. except=1: fails when a live type is not given. */
static int Assert( const char *name, int except, int snapShotId, const char16_t *types, int thisThreadOnly,
	int includeSubclasses, int cmpGcCount, int callStackId, const char16_t *assertionText,
	const char16_t *typesText )
{
	char *keys = JoinKeys( types );
	int ok = 1;
	const char *live = getenv( "PROFILERCALLBACK_LIVE_TYPES" );
	while( live && *live && ok )
	{
		const char *end = strchr( live, ';' );
		size_t n = end ? (size_t)( end - live ) : strlen( live );
		if( n > 0 && InKeys( keys, live, n ) != except )
			ok = 0;
		live = end ? end + 1 : NULL;
	}

	char *text = ToUtf8( assertionText ), *shown = ToUtf8( typesText );
	pthread_mutex_lock( &mutex );
	WriteLine( "%s snapShot=%d keys=[%s] thisThreadOnly=%d includeSubclasses=%d cmpGcCount=%d callStack=%d "
		"text=[%s] types=[%s] -> %d", name, snapShotId, keys, thisThreadOnly, includeSubclasses, cmpGcCount,
		callStackId, text, shown, ok );
	if( !ok )
	{
		leaks = realloc( leaks, ( leakCount + 1 ) * sizeof( Leak ) );
		leaks[leakCount++] = (Leak){ text, shown, callStackId };
	}
	else
	{
		free( text );
		free( shown );
	}
	pthread_mutex_unlock( &mutex );
	free( keys );
	return ok;
}

int AssertNoInstancesOfTypes( int snapShotId, const char16_t *types, int thisThreadOnly, int includeSubclasses,
	int cmpGcCount, int callStackId, const char16_t *assertionText, const char16_t *typesText )
{
	return Assert( "AssertNoInstancesOfTypes", 0, snapShotId, types, thisThreadOnly, includeSubclasses,
		cmpGcCount, callStackId, assertionText, typesText );
}

int AssertNoInstancesExceptOfTypes( int snapShotId, const char16_t *types, int thisThreadOnly,
	int includeSubclasses, int cmpGcCount, int callStackId, const char16_t *assertionText,
	const char16_t *typesText )
{
	return Assert( "AssertNoInstancesExceptOfTypes", 1, snapShotId, types, thisThreadOnly, includeSubclasses,
		cmpGcCount, callStackId, assertionText, typesText );
}

void ReportMemoryLeaks( void )
{
	pthread_mutex_lock( &mutex );
	WriteLine( "ReportMemoryLeaks leaks=%d", leakCount );
	for( int i = 0; i < leakCount; i++ )
	{
		WriteLine( "leak: %s [%s] callStack=%d", leaks[i].assertionText, leaks[i].typesText, leaks[i].callStackId );
		free( leaks[i].assertionText );
		free( leaks[i].typesText );
	}
	leakCount = 0;
	pthread_mutex_unlock( &mutex );
}
