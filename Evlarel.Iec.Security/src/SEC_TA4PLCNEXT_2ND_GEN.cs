/*
 * Fills the TRUSTED_CERTS output with a fixed PEM text when EXECUTE is true, and reports DONE
 * until EXECUTE drops. __Process runs a state machine that goes Dormant, Executing, Done,
 * Resetting and back to Dormant, calling one handler per pass. Each handler returns whether the
 * next state should be handled in the same call. __Init, HandleExecutingState and
 * HandleResettingState share firstInvocation, so the copy runs once per execution. resetRequest
 * carries a pending reset from Done into Resetting.
 */
using Iec61131.Engineering.Prototypes.Common;
using Iec61131.Engineering.Prototypes.Methods;
using Iec61131.Engineering.Prototypes.Pragmas;
using Iec61131.Engineering.Prototypes.Types;
using Iec61131.Engineering.Prototypes.Variables;
using System.Iec61131Lib;

namespace Evlarel.Iec.Security
{
	[FunctionBlockAttribute]
	[NotOverridableAttribute]
	public class SEC_TA4PLCNEXT_2ND_GEN
	{
		#region Variables

		/// <summary>
		/// Read only, never written, by this block; a true value starts an execution when the block
		/// is Dormant.
		/// </summary>
		[InputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool EXECUTE;

		/// <summary>
		/// Set in the Done state and cleared in Resetting, so it stays true from the call that
		/// finished the copy until a call that sees EXECUTE false.
		/// </summary>
		[OutputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool DONE;

		/// <summary>
		/// Receives the embedded certificate text; Resetting clears DONE but not this output, so
		/// the last copied text stays readable after DONE falls.
		/// </summary>
		[OutputAttribute]
		[DataTypeAttribute("SEC_PEM_CERTIFICATES")]
		public SEC_PEM_CERTIFICATES TRUSTED_CERTS ;


		/// <summary>
		/// Internally used state of the FB.
		/// </summary>
		private FBState fbState;

		/// <summary>
		/// Set after first invocation of inner cyclic function in execution state.
		/// </summary>
		private bool firstInvocation;

		/// <summary>
		/// Set when FB needs to be reset via falling edge by when not executed in worker thread.
		/// </summary>
		private bool resetRequest;

		#endregion

		#region Won't appear in generated code


		[ConstructionAttribute]
		public SEC_TA4PLCNEXT_2ND_GEN ()
		{
		}


		#endregion

		#region Dispatch context methods

		/// <summary>
		/// Initialization dispatch method.
		/// </summary>
		[InitializationAttribute]
		public void __Init ()
		{
		// Initializes the certificate output so HandleExecutingState can copy into its s field.
		TRUSTED_CERTS.Init();

			// Arms the one-time copy for the first execution; Resetting sets it again for each
			// later one.
			firstInvocation = true;
		}

		/// <summary>
		/// Execution dispatch method.
		/// </summary>
		[ExecutionAttribute]
		public void __Process ()
		{
			// Handlers run back to back while each returns true, so one call can go from Dormant
			// through Executing to Done; the call ends when a handler has to wait for the next
			// call.
			bool doAnotherLoop = false;

			do
			{
				switch (fbState) {
					case FBState.Dormant:
						doAnotherLoop = HandleDormantState();
						break;

					case FBState.Executing:
						doAnotherLoop = HandleExecutingState();
						break;

					case FBState.Done:
						doAnotherLoop = HandleDoneState();
						break;

					case FBState.Resetting:
						doAnotherLoop = HandleResettingState();
						break;
				}
			} while (doAnotherLoop);
		}
		#endregion

		#region State handler methods


		/// <summary>
		/// Waits for 'execute' to become active.
		/// </summary>
		private bool HandleDormantState()
		{
			bool doAnotherLoop = false;

			// EXECUTE is read as a level: to leave Done it must be seen false, so a new execution
			// needs EXECUTE to go false and then true again.
			if (EXECUTE) {
				fbState = FBState.Executing;
				doAnotherLoop = true;
			}

			return doAnotherLoop;
		}


		/// <summary>
		/// Executes user defined functionality. Finish state if appropriate.
		/// </summary>
		private bool HandleExecutingState()
		{
		    // The flag makes the copy happen once per execution; it is true after __Init and after
		    // each reset.
		    if (firstInvocation) {
				// Copies the fixed PEM text, three certificate blocks separated by CRLF line
				// breaks, into the output's s field.
				IecStringEx.Copy("-----BEGIN CERTIFICATE-----\r\nMIIHVzCCBT+gAwIBAgIUDAuHoBKdvdnPzsooC4X6ZZJoJx0wDQYJKoZIhvcNAQEM\r\nBQAwgZUxLTArBgNVBAMMJFJTQSBQaG9lbml4IENvbnRhY3QgRGV2aWNlIFJvb3Qt\r\nQ0EwMTEmMCQGA1UECgwdUGhvZW5peCBDb250YWN0IEdtYkggJiBDby4gS0cxETAP\r\nBgNVBAcMCEJsb21iZXJnMRwwGgYDVQQIDBNOb3JkcmhlaW4tV2VzdGZhbGVuMQsw\r\nCQYDVQQGEwJERTAgFw0yMjAyMTcxNTE1MzdaGA85OTk5MTIzMTIzNTk1OVowgZUx\r\nLTArBgNVBAMMJFJTQSBQaG9lbml4IENvbnRhY3QgRGV2aWNlIFJvb3QtQ0EwMTEm\r\nMCQGA1UECgwdUGhvZW5peCBDb250YWN0IEdtYkggJiBDby4gS0cxETAPBgNVBAcM\r\nCEJsb21iZXJnMRwwGgYDVQQIDBNOb3JkcmhlaW4tV2VzdGZhbGVuMQswCQYDVQQG\r\nEwJERTCCAiIwDQYJKoZIhvcNAQEBBQADggIPADCCAgoCggIBALyawdC40HFnuu0k\r\nDkqkPEJR6kRYxErFUJvVw1BpUUjYbgcOTx6V6muRnBBW/P+Qgkuzu4c0RFFw8s68\r\nappsJzREXVHnCuCU2zQS7s22+jlCd0M891AfGdNbXlUQU9MXBIcJh259TtjmCxUT\r\nm/F4EOtLvzLImCbfvOk5TXxPivURyWWHh/h0QIbD4KMI5jXMcPUTlYuaYX3SLngw\r\n1nQF68F5EOzlMIcDIIc18eScD3PyL1bFyuEL/vzh61J2KeYTdrVFMPRHbqDxdagu\r\nIvDpS1xD4i1RB9K41WZ0VTAGnvnyUQfsIYZIw9ufUfPdhJXr+2xIZzFTFFoS19RH\r\naTIY0/N0nI3cCVd6tmGLyWUVPY6hi0uv2wRYTKFan8h6T8tVijRRiLke7DW5YilF\r\nIRV9fu9Rine5lAfp2i25Y/oBl4Sbq6ZHnRcdUtInVwfESw3yBRr8RRQjC/6ZprrV\r\nZTKVmWL/7mmsK7qTiQ+daEWVOpVFU2v21YdD6C0hF1A8MEcNeEBT3z0GEahGkszR\r\nSg3Ir/y8fflksrq+FmkLD5I1gharCMiDJPtVPLtTCOhF2acigHmQjefLNi1BGWTJ\r\nCw6ku08ALMROB3czY8WGAJ6ZZsAh+N7NYCg3QQ8Z54adGTatG4lhYifiIt0ekFmd\r\npu9qooKY0KY8qr+NMKrJSe+JhOV9AgMBAAGjggGZMIIBlTAPBgNVHRMBAf8EBTAD\r\nAQH/MFMGA1UdIARMMEowSAYKKwYBBAGhegICATA6MDgGCCsGAQUFBwIBFixodHRw\r\nczovL2RldmljZXBraS5waG9lbml4Y29udGFjdC5jb20vQ1BTLnBkZjCB/QYDVR0f\r\nBIH1MIHyMIHvoE+gTYZLaHR0cDovL2NybC5waG9lbml4Y29udGFjdC5jb20vZGV2\r\naWNlcGtpL1JTQVBob2VuaXhDb250YWN0RGV2aWNlUm9vdENBMDEuY3JsooGbpIGY\r\nMIGVMS0wKwYDVQQDDCRSU0EgUGhvZW5peCBDb250YWN0IERldmljZSBSb290LUNB\r\nMDExJjAkBgNVBAoMHVBob2VuaXggQ29udGFjdCBHbWJIICYgQ28uIEtHMQswCQYD\r\nVQQGEwJERTERMA8GA1UEBwwIQmxvbWJlcmcxHDAaBgNVBAgME05vcmRyaGVpbi1X\r\nZXN0ZmFsZW4wHQYDVR0OBBYEFPMh7MjrJ2e/9pXaPScMgEnwxqhZMA4GA1UdDwEB\r\n/wQEAwIBBjANBgkqhkiG9w0BAQwFAAOCAgEAD63XtZkmXIkjmBTattWmeJ0dL29L\r\neyW+hhqLvR1+oLU2IBTbhX+NyaJ8W4t18gceEIRQFJsqXRzS4o2fva6/kHcNk7+I\r\n7kVXojY3Piy8L0TWy4CMAmGpRJmSI0JfbdhQDrF7yf9bMfjY+d5V5XvvZGzM0cy+\r\nZQmCyY9gQY+9cjQ0LxEmUP75Xtu9P4F8LQbGJ/AfSvKbwi7pIZYI4Ie+WXbCUQjG\r\nFZ0zBNKwLwtJXaNtgl3zFS4lB72tGApjxBOU5p/hsfccG4sNqcGcHkpCFDhTV7ln\r\n6UI97P5ug2XBiz8LRygJttUSamqaXfnH5B9Ry7bNNqQKpQ7WvOv3TLMP+dFwmK5Y\r\nHxo5xYkwn4KMLipioI5r15QDGjiWHcyKYhkM6ftb3a6JNNzbtwaJ0f8+uxJtHiQV\r\n+wlqRCh3vlRVvS8B8/CUabGHDZ8SN7SfNyjo3eF8lV5B8ieGzv7sAanXxID4leYR\r\n+DgRnWZuGg0nTOxSYqfqdfAcYFELGLrxWO6jgv+Ov4PRRCWP145Yk8UABcuj6q/O\r\nmaO/I9zR2fOXua1UJ4A9m6qptMME/vzUwRwZWEHufeAnMSSCLe45jFgcweQDLloJ\r\nAwlHxHxMReYho7sHsCvERWiPUIrCaFyjFwKux/1+HzjpbjnKOdAyDvy+Bp+o45WA\r\neTehGKSOBep31zI=\r\n-----END CERTIFICATE-----\r\n-----BEGIN CERTIFICATE-----\r\nMIIEIDCCA6WgAwIBAgIUVAkvcf1GqEXlAu+VlTkhkzgz8WswCgYIKoZIzj0EAwMw\r\ngZwxNDAyBgNVBAMMK0VDRFNBLU5JU1QgUGhvZW5peCBDb250YWN0IERldmljZSBS\r\nb290LUNBMDExJjAkBgNVBAoMHVBob2VuaXggQ29udGFjdCBHbWJIICYgQ28uIEtH\r\nMREwDwYDVQQHDAhCbG9tYmVyZzEcMBoGA1UECAwTTm9yZHJoZWluLVdlc3RmYWxl\r\nbjELMAkGA1UEBhMCREUwIBcNMjIwMjE3MTU1NDQ0WhgPOTk5OTEyMzEyMzU5NTla\r\nMIGcMTQwMgYDVQQDDCtFQ0RTQS1OSVNUIFBob2VuaXggQ29udGFjdCBEZXZpY2Ug\r\nUm9vdC1DQTAxMSYwJAYDVQQKDB1QaG9lbml4IENvbnRhY3QgR21iSCAmIENvLiBL\r\nRzERMA8GA1UEBwwIQmxvbWJlcmcxHDAaBgNVBAgME05vcmRyaGVpbi1XZXN0ZmFs\r\nZW4xCzAJBgNVBAYTAkRFMHYwEAYHKoZIzj0CAQYFK4EEACIDYgAELZSUO/tdc3Si\r\ntcvr9/LcNLgnpRZELhQF3D3cNbygsFf9YUuzqTx6EHUkYeqlqR8sKioLhR6Kc/iD\r\nrnY7/VrAGA0Bz/SIhPt9hxPm5euc6673no3U6ZaBB5qEwpRaxAAxo4IBojCCAZ4w\r\nDwYDVR0TAQH/BAUwAwEB/zBTBgNVHSAETDBKMEgGCisGAQQBoXoCAgEwOjA4Bggr\r\nBgEFBQcCARYsaHR0cHM6Ly9kZXZpY2Vwa2kucGhvZW5peGNvbnRhY3QuY29tL0NQ\r\nUy5wZGYwggEFBgNVHR8Egf0wgfowgfegUKBOhkxodHRwOi8vY3JsLnBob2VuaXhj\r\nb250YWN0LmNvbS9kZXZpY2Vwa2kvTklTVFBob2VuaXhDb250YWN0RGV2aWNlUm9v\r\ndENBMDEuY3JsooGipIGfMIGcMTQwMgYDVQQDDCtFQ0RTQS1OSVNUIFBob2VuaXgg\r\nQ29udGFjdCBEZXZpY2UgUm9vdC1DQTAxMSYwJAYDVQQKDB1QaG9lbml4IENvbnRh\r\nY3QgR21iSCAmIENvLiBLRzELMAkGA1UEBhMCREUxETAPBgNVBAcMCEJsb21iZXJn\r\nMRwwGgYDVQQIDBNOb3JkcmhlaW4tV2VzdGZhbGVuMB0GA1UdDgQWBBSmgopu38up\r\nsmlT6tJJ9rnEyQAJoTAOBgNVHQ8BAf8EBAMCAQYwCgYIKoZIzj0EAwMDaQAwZgIx\r\nANyvVjTeNuxoi4Q2h/nwKbF3aG5XmMEsE4pNwhyH6EZwnlZcKjV16H0G/12EngLt\r\n5wIxAIB5RMFCwlhWn49Yw/rtV3CWHfwpYrHmADShJWTYCaF0oIxm0RlT79Niia1j\r\n7Paozw==\r\n-----END CERTIFICATE-----\r\n-----BEGIN CERTIFICATE-----\r\nMIIEOTCCA8CgAwIBAgIUNVwzIeavhhFqmeu1k6jMiNALnvowCgYIKoZIzj0EAwMw\r\ngaExOTA3BgNVBAMMMEVDRFNBLWJyYWlucG9vbCBQaG9lbml4IENvbnRhY3QgRGV2\r\naWNlIFJvb3QtQ0EwMTEmMCQGA1UECgwdUGhvZW5peCBDb250YWN0IEdtYkggJiBD\r\nby4gS0cxETAPBgNVBAcMCEJsb21iZXJnMRwwGgYDVQQIDBNOb3JkcmhlaW4tV2Vz\r\ndGZhbGVuMQswCQYDVQQGEwJERTAgFw0yMjAyMTcxNDI0MjlaGA85OTk5MTIzMTIz\r\nNTk1OVowgaExOTA3BgNVBAMMMEVDRFNBLWJyYWlucG9vbCBQaG9lbml4IENvbnRh\r\nY3QgRGV2aWNlIFJvb3QtQ0EwMTEmMCQGA1UECgwdUGhvZW5peCBDb250YWN0IEdt\r\nYkggJiBDby4gS0cxETAPBgNVBAcMCEJsb21iZXJnMRwwGgYDVQQIDBNOb3Jkcmhl\r\naW4tV2VzdGZhbGVuMQswCQYDVQQGEwJERTB6MBQGByqGSM49AgEGCSskAwMCCAEB\r\nCwNiAAQM9RfDeoYhQMi1I7LEICWRLyCGLxFFEZnDbukXbfPabmGthhnTZIwCnCy6\r\nVXs5COBgvnEjRDmIeIYISq3EE2Og3g/HrNXROnpJkjyldNWReSvbS4sI5I3hWjAJ\r\nll9Ch+6jggGvMIIBqzAPBgNVHRMBAf8EBTADAQH/MFMGA1UdIARMMEowSAYKKwYB\r\nBAGhegICATA6MDgGCCsGAQUFBwIBFixodHRwczovL2RldmljZXBraS5waG9lbml4\r\nY29udGFjdC5jb20vQ1BTLnBkZjCCARIGA1UdHwSCAQkwggEFMIIBAaBVoFOGUWh0\r\ndHA6Ly9jcmwucGhvZW5peGNvbnRhY3QuY29tL2RldmljZXBraS9CcmFpbnBvb2xQ\r\naG9lbml4Q29udGFjdERldmljZVJvb3RDQTAxLmNybKKBp6SBpDCBoTE5MDcGA1UE\r\nAwwwRUNEU0EtYnJhaW5wb29sIFBob2VuaXggQ29udGFjdCBEZXZpY2UgUm9vdC1D\r\nQTAxMSYwJAYDVQQKDB1QaG9lbml4IENvbnRhY3QgR21iSCAmIENvLiBLRzELMAkG\r\nA1UEBhMCREUxETAPBgNVBAcMCEJsb21iZXJnMRwwGgYDVQQIDBNOb3JkcmhlaW4t\r\nV2VzdGZhbGVuMB0GA1UdDgQWBBS6cesSAcK81uyaYlAwvFymTTLpwDAOBgNVHQ8B\r\nAf8EBAMCAQYwCgYIKoZIzj0EAwMDZwAwZAIwY7WcuzuE2wSO1GJJmIaux+kmAvhU\r\nVU/Sfl0nihYJXEwicu0+CQkkbu6bVEJcJztbAjBO8PdUfFn+x/a1iENES1zJk4oX\r\nXZKaUVpK3Pur6v92e8+2+icYSwqhU+BeXR/gSKs=\r\n-----END CERTIFICATE-----", ref TRUSTED_CERTS.s);
				firstInvocation = false;
		    }

			// The copy finishes within one call, so Executing always moves straight to Done and
			// returns true so Done is handled in the same call.
			fbState = FBState.Done;
			return true;

		} 


		/// <summary>
		/// Waits for EXECUTE to become negated then resets 'done'.
		/// </summary>
		private bool HandleDoneState()
		{
			bool doAnotherLoop;

			// DONE also marks first entry: it is false on entering Done, so the else branch sets
			// it and waits, and on later calls a low EXECUTE or a pending resetRequest starts the
			// reset. For example, EXECUTE true in call 1 sets DONE, and EXECUTE false in call 5
			// moves to Resetting and clears DONE in that call.
			if (DONE && (resetRequest || !EXECUTE)) {
				fbState = FBState.Resetting;
				doAnotherLoop = true;
			} else {
				DONE = true;
				// Remembers whether EXECUTE was already low when DONE was set, which makes
				// Resetting go on to Dormant in the same call.
				resetRequest = !EXECUTE;
				doAnotherLoop = false;
			}

			return doAnotherLoop;
		}


		/// <summary>
		/// Clears DONE, rearms the copy and returns to Dormant; it returns resetRequest and clears
		/// it, so a pending request lets Dormant be checked in the same call and does not carry
		/// into the next execution.
		/// </summary>
		private bool HandleResettingState()
		{
			DONE = false;
			fbState = FBState.Dormant;
			firstInvocation = true;
			bool doAnotherLoop = resetRequest;
			resetRequest = false;

			return doAnotherLoop;
		}


		#endregion

		/// <summary>
		/// Dormant is zero, so a new block, whose fbState field defaults to zero, starts out
		/// waiting for EXECUTE.
		/// </summary>
		private enum FBState : int
		{
			Dormant = 0,
			Executing = 1,
			Done = 2,
			Resetting = 3,
		}
	}
}
