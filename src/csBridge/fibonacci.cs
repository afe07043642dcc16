/*
 * Recursive Fibonacci where fib(0) = fib(1) = 1, so fib(5) is 8.
 */
namespace csBridge {
	class fibonacci {
		public long fib(long n) {
			if(n<=1) {
				return 1;
			}
			return fib(n-1) + fib(n-2);
		}
	}
}
