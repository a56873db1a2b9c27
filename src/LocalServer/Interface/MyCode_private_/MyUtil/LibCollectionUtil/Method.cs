using System;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.Replication;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    internal abstract class C281
    {
        public static void m513(string message = null)
        {
            throw new lanlaNix.E.ToDoException(message);
        }

        public static void m514(string message = null, Exception inner = null) {
            m514<object>(message, inner);
        }
        
        public static T m514<T>(string message = null, Exception inner = null)
        {
            throw new lanlaNix.E.UnexpectedException("DB:" + message, inner);
        }
    }
    internal sealed class C282
    {
        public C282()
        { }
        public static string f740 = " From 2011/3/21. you can't see me";
    }
    internal delegate void D1();
    internal delegate void D2<T>(T t);
    internal delegate TResult D3<TResult>();
    internal delegate TResult D4<A, TResult>(A a);
    internal delegate void D41(I42 self, C43 args, string msg);
    internal delegate TResult D5<A, B, TResult>(A a, B b);
    internal enum E104
    {
        f252 = 128,
        f253 = 148,
        f254 = 168,
        f255 = 188
    }
    internal enum E105
    {
        f256 = 0,
        f257 = 129,
        f258 = 130,
        f259 = 131,
        f260 = 132,
        f261 = 133,
        f262 = 134,
        f263 = 135,
        f264 = 136,
        f265 = 137,
        f266 = 138,
        f267 = 139,
        f268 = 140,
        f269 = 141,
        f270 = 142,
        f271 = 143,
        f272 = 149,
        f273 = 150,
        f274 = 151,
        f275 = 152,
        f276 = 153,
        f277 = 154,
        f278 = 155,
        f279 = 156,
        f280 = 157,
        f281 = 158,
        f282 = 159,
        f283 = 160,
        f284 = 161,
        f285 = 162,
        f286 = 163,
        f287 = 169,
        f288 = 170,
        f289 = 171,
        f290 = 172,
        f291 = 173,
        f292 = 174,
        f293 = 175,
        f294 = 176,
        f295 = 177,
        f296 = 178,
        f297 = 179,
        f298 = 180,
        f299 = 181,
        f300 = 182,
        f301 = 183,
        f302 = 189,
        f303 = 190,
        f304 = 191,
        f305 = 192,
        f306 = 193,
        f307 = 194,
        f308 = 196,
        f309 = 197,
        f310 = 198
    }
    internal enum E131
    {
        f328 = 0,
        f329 = 1,
        f330 = 2,
        f331 = 3
    }
    internal enum E195
    {
        f454 = 0,
        f455 = 1,
        f456 = 2,
        f457 = 3,
        f458 = 4,
        f459 = 5,
        f460 = 6,
        f461 = 7,
        f462 = 8,
        f463 = 9,
        f464 = 10,
        f465 = 11,
        f466 = 12,
        f467 = 13,
        f468 = 14,
        f469 = 15,
        f470 = 16,
        f471 = 17,
        f472 = 18,
        f473 = 19,
        f474 = 20,
        f475 = 21,
        f476 = 22,
        f477 = 23,
        f478 = 24,
        f479 = 25,
        f480 = 26,
        f481 = 27
    }
    internal enum E197
    {
        f482 = 0,
        f483 = 18,
        f484 = 19,
        f485 = 20,
        f486 = 21,
        f487 = 22,
        f488 = 23,
        f489 = 24,
        f490 = 25,
        f491 = 26,
        f492 = 27
    }
    internal interface I171 : IDisposable
    {
        byte[] GetBuffer();
        int Position
        {
            get;
            set;
        }
        int Length
        {
            get;
        }
    }
    internal interface I253
    {
        void m80(long position, byte[] buffer, int offset, int count);
    }
    internal interface I254
    {
        int m294(long position, byte[] buffer, int offset, int count);
    }
    internal interface I258
    {
        I259 m174(C263 entry, C174 buffer);
    }
}
