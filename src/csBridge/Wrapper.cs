/*
 * Operations a controller uses to initialize, run, stop, abort and query a computation.
 */
namespace csBridge {
	interface Wrapper {
		string getStatus();
		void run(JavaMessage j);
		void stop();
		void abort();
		JavaMessage getResults();
		void initialize(JavaMessage j);
	}
}
