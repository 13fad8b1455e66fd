/*
 * Provides small helpers that work on native object layouts through raw pointers and fixed byte
 * offsets, and most of them take the object's address as c. Many wrap a single pointer slot:
 * Construct zeros the slot, Get and GetNoAddRef read it, AddressOf exposes it as an out-parameter,
 * and IsEqual and IsNotEqual compare it. A ring buffer with fields at offsets 4 to 20 is shared by
 * UsedSpace, FreeSpace, Clear, Free, both PushData overloads and SectionReader. SectionReader
 * appends transport stream payloads to a ring buffer held at its own offset 4. The rest are
 * checked memory moves, ownership transfers for handles, registry keys, strings and variants, and
 * filter callbacks that return fixed results.
 */
using System;
using System.Runtime.InteropServices;
using ATL;
using ATL.ATLImplementationDetails;

internal partial class Module1
{
    /// <summary>
    /// This returns true when the slot does not hold pT. IsEqual is the matching equality test.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsNotEqual(SafeINPVRTSReader2* c, INPVRTSReader2* pT)
    {
        // Compares the raw pointer in the slot's first field with pT by address only. A slot
        // zeroed by Construct equals null and no other pointer.
        return *(IntPtr*)c != (IntPtr)(void*)pT;
    }

    /// <summary>
    /// Reads the stored pointer and returns it typed as the wrapper. Nothing here changes the slot
    /// or calls into the object it points to.
    /// </summary>
    internal static unsafe NoAddRefINPVRTSReader2* GetNoAddRef(SafeINPVRTSReader2* c)
    {
        return *(NoAddRefINPVRTSReader2**)c;
    }

    /// <summary>
    /// Returns the address of the slot itself, not its content, so a callee can write an interface
    /// pointer straight into the wrapper. A write made that way overwrites the old slot value and
    /// does not release it.
    /// </summary>
    internal static unsafe INPVRTSReader2** AddressOf(SafeINPVRTSReader2* c)
    {
        return (INPVRTSReader2**)(void*)c;
    }

    /// <summary>
    /// Zeros the one pointer-sized field and returns c, so the call can sit inside an expression.
    /// The other one-argument Construct helpers here that clear a slot work the same way.
    /// </summary>
    internal static unsafe SafeIUnknown* Construct(SafeIUnknown* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe NoAddRefINPVRPESCollector* GetNoAddRef(SafeINPVRPESCollector* c)
    {
        return *(NoAddRefINPVRPESCollector**)c;
    }

    internal static unsafe INPVRPESCollector** AddressOf(SafeINPVRPESCollector* c)
    {
        return (INPVRPESCollector**)(void*)c;
    }

    internal static unsafe SafePESSink* Construct(SafePESSink* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsNotEqual(SafeIMediaSeeking* c, IMediaSeeking* pT)
    {
        // This is the IMediaSeeking form of the address comparison. Any pT other than the stored
        // pointer gives true, and that includes null when the slot is set.
        return *(IntPtr*)c != (IntPtr)(void*)pT;
    }

    internal static unsafe NoAddRefIMediaSeeking* GetNoAddRef(SafeIMediaSeeking* c)
    {
        return *(NoAddRefIMediaSeeking**)c;
    }

    internal static unsafe SafePointer* Construct(SafePointer* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    /// <summary>
    /// Get returns the stored pointer itself. Here the first field of SourceStorage is read as a
    /// Source pointer.
    /// </summary>
    internal static unsafe Source* Get(SourceStorage* c)
    {
        return *(Source**)c;
    }

    internal static unsafe NoAddRefIDvdInfo2* GetNoAddRef(SafeIDvdInfo2* c)
    {
        return *(NoAddRefIDvdInfo2**)c;
    }

    /// <summary>
    /// Reads the same slot as GetNoAddRef, but returns it as the plain interface pointer type.
    /// </summary>
    internal static unsafe IDvdInfo2* Get(SafeIDvdInfo2* c)
    {
        return *(IDvdInfo2**)c;
    }

    internal static unsafe Sink* Get(SinkStorage* c)
    {
        return *(Sink**)c;
    }

    internal static unsafe NoAddRefISampleGrabber* GetNoAddRef(SafeISampleGrabber* c)
    {
        return *(NoAddRefISampleGrabber**)c;
    }

    internal static unsafe ISampleGrabber** AddressOf(SafeISampleGrabber* c)
    {
        // Exposes the slot so that a call with an out-parameter can fill it directly.
        return (ISampleGrabber**)(void*)c;
    }

    internal static unsafe BaseClassFactory* Construct(BaseClassFactory* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsNotEqual(SafeINPVRTSReader4* c, INPVRTSReader4* pT)
    {
        return *(IntPtr*)c != (IntPtr)(void*)pT;
    }

    internal static unsafe NoAddRefINPVRTSReader4* GetNoAddRef(SafeINPVRTSReader4* c)
    {
        return *(NoAddRefINPVRTSReader4**)c;
    }

    internal static unsafe Video* Get(VideoDisplayStorage* c)
    {
        // Reads the first field of VideoDisplayStorage as a Video pointer and leaves the field
        // unchanged.
        return *(Video**)c;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsNotEqual(SafeIReferenceClock* c, IReferenceClock* pT)
    {
        return *(IntPtr*)c != (IntPtr)(void*)pT;
    }

    internal static unsafe IReferenceClock* Get(SafeIReferenceClock* c)
    {
        // Returns the stored clock pointer as is. It is null after Construct.
        return *(IReferenceClock**)c;
    }

    internal static unsafe SafeCritSec* Construct(SafeCritSec* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe WaveForm* Construct(WaveForm* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe DvdInfoStorage* Construct(DvdInfoStorage* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsEqual(SafeINPVRTSReader2* c, INPVRTSReader2* pT)
    {
        return *(IntPtr*)c == (IntPtr)(void*)pT;
    }

    internal static unsafe SafeINPVRTSReader2* Construct(SafeINPVRTSReader2* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe SafeINPVRPESCollector* Construct(SafeINPVRPESCollector* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsEqual(SafeIMediaSeeking* c, IMediaSeeking* pT)
    {
        return *(IntPtr*)c == (IntPtr)(void*)pT;
    }

    internal static unsafe SafeGraphInterface* Construct(SafeGraphInterface* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe SafeIBasicVideo* Construct(SafeIBasicVideo* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe SafeIMediaEvent* Construct(SafeIMediaEvent* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe SafeIBasicAudio* Construct(SafeIBasicAudio* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe SafeISampleGrabber* Construct(SafeISampleGrabber* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsEqual(SafeINPVRTSReader4* c, INPVRTSReader4* pT)
    {
        return *(IntPtr*)c == (IntPtr)(void*)pT;
    }

    internal static unsafe SafeTSReader* Construct(SafeTSReader* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe SafeClockHolder* Construct(SafeClockHolder* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsEqual(SafeIReferenceClock* c, IReferenceClock* pT)
    {
        return *(IntPtr*)c == (IntPtr)(void*)pT;
    }

    internal static unsafe CFilePlayer* Construct(CFilePlayer* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        // Zeros only the first pointer-sized field of the player object.
        return c;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsEqual(CAtlString* str1, CAtlString* str2)
    {
        // Equality is decided by duy, which receives the first string object and the raw character
        // buffer stored in the first field of the second. A result of zero means equal.
        return duy(str1, *(char**)str2) == 0;
    }

    internal static unsafe SafeINPVRMpeg4DevicePcr* Construct(SafeINPVRMpeg4DevicePcr* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe SafeIMediaSeeking* Construct(SafeIMediaSeeking* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe SourceStorage* Construct(SourceStorage* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe SafeIDvdInfo2* Construct(SafeIDvdInfo2* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe SinkStorage* Construct(SinkStorage* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe SafeINPVRTSReader4* Construct(SafeINPVRTSReader4* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe VideoDisplayStorage* Construct(VideoDisplayStorage* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe SafeIReferenceClock* Construct(SafeIReferenceClock* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static double pow(int _Left, double _Right)
    {
        // The int base is widened to double before Math.Pow. For example, pow(2, 0.5) is about
        // 1.414 and pow(2, -1) is 0.5.
        return Math.Pow(_Left, _Right);
    }

    internal static unsafe int MemMoveChecked(void* _Destination, uint _DestinationSize, void* _Source, uint _SourceSize)
    {
        // A zero-length move succeeds before any pointer is checked, so null buffers with size 0
        // return 0 and nothing is copied.
        if (_SourceSize == 0u)
        {
            return 0;
        }

        // A null destination or a null source sets errno to 22, calls _invalid_parameter_noinfo
        // and returns 22. errno and the return value always carry the same code.
        if (_Destination == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }

        if (_Source == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }

        // A destination that is too small returns 34 and copies nothing. For example, destination
        // size 16 with source size 32 fails, while equal sizes pass.
        if (_DestinationSize < _SourceSize)
        {
            *_errno() = 34;
            _invalid_parameter_noinfo();
            return 34;
        }

        // memmove gives the right result even when the two ranges overlap, so data can be shifted
        // within one buffer.
        memmove(_Destination, _Source, _SourceSize);
        return 0;
    }

    internal static unsafe void ConvertToBaseType(char* pszDest, int nDestLength, sbyte* pszSrc, int nSrcLength)
    {
        // Converts nSrcLength multibyte bytes into at most nDestLength wide characters, using code
        // page argument 3 and no flags. The count returned by the API is dropped, so the caller
        // does not learn how many characters were written or whether the call failed.
        MultiByteToWideChar(3u, 0u, pszSrc, nSrcLength, pszDest, nDestLength);
    }

    internal static unsafe int GetBaseTypeLength(sbyte* pszSrc)
    {
        // A source length of -1 makes MultiByteToWideChar count the terminating null, and a null
        // destination with size 0 asks only for the length needed; hence the minus one. For
        // example, "abc" gives 4 and is returned as 3. If the API fails it returns 0, so this
        // method returns -1.
        return MultiByteToWideChar(3u, 0u, pszSrc, -1, null, 0) - 1;
    }

    internal static int abs(int _X)
    {
        // Math.Abs throws OverflowException for int.MinValue, which has no positive int
        // counterpart. Every other input returns its magnitude.
        return Math.Abs(_X);
    }

    internal static unsafe uint Length(CComBSTR* c)
    {
        // SysStringLen reads the length prefix of the BSTR in the first field and returns its
        // character count. A null BSTR gives 0.
        return SysStringLen(*(char**)c);
    }

    /// <summary>
    /// This frees both blocks and zeros every field, so a later UsedSpace or FreeSpace returns 0 and a repeated
    /// call does not free twice.
    /// </summary>
    internal static unsafe void Free(CRingBuffer* c)
    {
        void* num = *(void**)((byte*)c + 4);
        if (num != null)
        {
            delete(num, 1u);
        }

        void* num2 = *(void**)((byte*)c + 8);
        if (num2 != null)
        {
            delete(num2, 1u);
        }

        *(int*)((byte*)c + 4) = 0;
        *(int*)((byte*)c + 8) = 0;
        *(int*)((byte*)c + 12) = 0;
        *(int*)((byte*)c + 16) = 0;
        *(int*)((byte*)c + 20) = 0;
    }

    /// <summary>
    /// Setting both indices to 0 empties the buffer without freeing the storage. Capacity and block
    /// pointers stay as they are, so FreeSpace then returns the full capacity.
    /// </summary>
    internal static unsafe void Clear(CRingBuffer* c)
    {
        *(int*)((byte*)c + 16) = 0;
        *(int*)((byte*)c + 20) = 0;
    }

    /// <summary>
    /// The layout used here is: storage pointer at 4, capacity at 12, read index at 16, write index
    /// at 20. Equal read and write indices mean the buffer is empty.
    /// </summary>
    internal static unsafe int UsedSpace(CRingBuffer* c)
    {
        if (*(int*)((byte*)c + 4) != 0)
        {
            int readIndex = *(int*)((byte*)c + 16);
            int writeIndex = *(int*)((byte*)c + 20);
            if (readIndex == writeIndex)
            {
                return 0;
            }

            if (readIndex < writeIndex)
            {
                return writeIndex - readIndex;
            }

            if (readIndex > writeIndex)
            {
                // Once the write index has wrapped, used space is the tail from the read index to
                // the capacity plus the head up to the write index. For example, capacity 100,
                // read 90 and write 10 give 100 - 90 + 10 = 20.
                return *(int*)((byte*)c + 12) - readIndex + writeIndex;
            }
        }

        // A buffer whose storage pointer is zero, as after Free, reports 0 used.
        return 0;
    }

    /// <summary>
    /// This returns free space and is the complement of UsedSpace: the two always add up to the capacity
    /// at offset 12. With no storage at offset 4, both return 0.
    /// </summary>
    internal static unsafe int FreeSpace(CRingBuffer* c)
    {
        if (*(int*)((byte*)c + 4) != 0)
        {
            int readIndex = *(int*)((byte*)c + 16);
            int writeIndex = *(int*)((byte*)c + 20);
            if (readIndex == writeIndex)
            {
                return *(int*)((byte*)c + 12);
            }

            if (writeIndex < readIndex)
            {
                // With the write index behind the read index, the free gap lies between them. For
                // example, read 90 and write 10 give 80 free, against UsedSpace's 20.
                return readIndex - writeIndex;
            }

            if (writeIndex > readIndex)
            {
                // With the write index ahead, free space is everything outside the used span. For
                // example, capacity 100, read 10 and write 30 give 100 - 30 + 10 = 80.
                return *(int*)((byte*)c + 12) - writeIndex + readIndex;
            }
        }

        return 0;
    }

    internal static unsafe IUnknown* GetOwner(CUnknown* c)
    {
        // Reads the owning IUnknown pointer from offset 4 and does not change any reference count.
        return *(IUnknown**)((byte*)c + 4);
    }

    internal static unsafe CRefTime* Construct(CRefTime* c)
    {
        *(long*)c = 0L;
        return c;
    }

    internal static unsafe _AMOVIESETUP_FILTER* GetSetupData(CBaseFilter* c)
    {
        // No setup data is supplied, so callers always receive null.
        return null;
    }

    internal static unsafe int QueryInternalConnections(CBasePin* c, IPin** apPin, uint* nPin)
    {
        // Returns a fixed negative HRESULT failure code and never reads apPin or nPin.
        return -2147467263;
    }

    internal static unsafe CCritSec* StateLock(CSource* c)
    {
        // Returns the address of the lock embedded at offset 88, not a copy, so every caller locks
        // the same instance.
        return (CCritSec*)((byte*)c + 88);
    }

    /// <summary>
    /// The thread create, destroy and start-play hooks do no work and report 0, which is success.
    /// </summary>
    internal static unsafe int OnThreadCreate(CSourceStream* c)
    {
        return 0;
    }

    internal static unsafe int OnThreadDestroy(CSourceStream* c)
    {
        return 0;
    }

    internal static unsafe int OnThreadStartPlay(CSourceStream* c)
    {
        return 0;
    }

    internal static unsafe int Notify(CPushCCPinTS* c, IBaseFilter* pSelf, tagQuality q)
    {
        // Returns a fixed failure HRESULT and does not examine q.
        return -2147467259;
    }

    internal static unsafe void PushData(CPushCCPinTS* c, byte* data, uint length)
    {
        // The pin's ring buffer is embedded at offset 248 of the pin object.
        CRingBuffer* ringBuffer = (CRingBuffer*)((byte*)c + 248);
        // When the new data does not fit, all unread data is dropped by resetting both indices,
        // and the new data is kept whole. For example, with capacity 1000, 100 bytes free and a
        // length of 300, the reset leaves 1000 bytes free before esa is called.
        if ((uint)FreeSpace(ringBuffer) < length)
        {
            *(int*)((byte*)ringBuffer + 16) = 0;
            *(int*)((byte*)ringBuffer + 20) = 0;
        }

        // esa always receives the full length, whichever branch ran above.
        esa(ringBuffer, data, (int)length);
    }

    internal static unsafe int QueryInterface(CPushCCSource* c, _GUID* iid, void** ppv)
    {
        // Forwards to fgb with the object viewed as a CBaseFilter, passing iid and ppv through
        // unchanged.
        return fgb((CBaseFilter*)c, iid, ppv);
    }

    internal static unsafe void PushData(CPushCCSource* c, byte* data, uint length)
    {
        // This is the same discard-then-write as the pin's PushData, but it reaches the ring buffer through the
        // object pointer at offset 4, at the same offset 248.
        CRingBuffer* ringBuffer = (CRingBuffer*)(*(byte**)((byte*)c + 4) + 248);
        if ((uint)FreeSpace(ringBuffer) < length)
        {
            *(int*)((byte*)ringBuffer + 16) = 0;
            *(int*)((byte*)ringBuffer + 20) = 0;
        }

        esa(ringBuffer, data, (int)length);
    }

    internal static unsafe uint etf(CPushCCSource* c)
    {
        // Returns 0 and does not read c.
        return 0u;
    }

    /// <summary>
    /// This has the same contract as MemMoveChecked.
    /// </summary>
    internal static unsafe int MemMoveChecked2(void* _Destination, uint _DestinationSize, void* _Source, uint _SourceSize)
    {
        if (_SourceSize == 0u)
        {
            return 0;
        }

        if (_Destination == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }

        if (_Source == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }

        if (_DestinationSize < _SourceSize)
        {
            *_errno() = 34;
            _invalid_parameter_noinfo();
            return 34;
        }

        memmove(_Destination, _Source, _SourceSize);
        return 0;
    }

    /// <summary>
    /// This has the same contract as MemMoveChecked.
    /// </summary>
    internal static unsafe int MemMoveChecked3(void* _Destination, uint _DestinationSize, void* _Source, uint _SourceSize)
    {
        if (_SourceSize == 0u)
        {
            return 0;
        }

        if (_Destination == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }

        if (_Source == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }

        if (_DestinationSize < _SourceSize)
        {
            *_errno() = 34;
            _invalid_parameter_noinfo();
            return 34;
        }

        memmove(_Destination, _Source, _SourceSize);
        return 0;
    }

    /// <summary>
    /// This puts the reader back into the waiting state and empties the ring buffer embedded at
    /// offset 4, the same state ProcessPacket enters on a continuity gap.
    /// </summary>
    internal static unsafe void Reset(SectionReader* c)
    {
        *(sbyte*)((byte*)c + 36) = 1;
        *(int*)((byte*)c + 4 + 16) = 0;
        *(int*)((byte*)c + 4 + 20) = 0;
    }

    internal static unsafe void ProcessPacket(SectionReader* c, byte* ts_buf)
    {
        // Only packets that start with the transport stream sync byte 0x47 and have the transport
        // error bit (the top bit of byte 1) clear are processed. Any other packet leaves every
        // field unchanged.
        if (ts_buf[0] == 71 && (ts_buf[1] & 128) == 0)
        {
            // The continuity counter is 4 bits and wraps. A stored 14 expects 15, and a stored 15
            // expects (15 + 1) & 0xF = 0.
            int expectedCounter = *(int*)((byte*)c + 28) + 1 & 0xF;
            int counter = ts_buf[3] & 0xF;
            *(int*)((byte*)c + 28) = counter;
            // A gap means part of a section was lost. The buffered bytes are dropped and the
            // reader waits for the next section start, just as Reset does.
            if (expectedCounter != counter)
            {
                *(int*)((byte*)c + 4 + 16) = 0;
                *(int*)((byte*)c + 4 + 20) = 0;
                *(sbyte*)((byte*)c + 36) = 1;
            }

            // Adaptation field control values 1 and 3 mean the packet carries payload. Packets
            // with value 2 add nothing, though their counter was already recorded above.
            int adaptationControl = ts_buf[3] >> 4 & 3;
            if (adaptationControl == 1 || adaptationControl == 3)
            {
                *(int*)((byte*)c + 32) = ((ts_buf[1] & 0x1F) << 8) | ts_buf[2];
                byte* payload;
                // When an adaptation field is present, it is skipped together with its length byte
                // at index 4. For example, ts_buf[4] = 7 puts the payload at ts_buf + 12.
                // Otherwise the payload starts right after the 4-byte header.
                if ((ts_buf[3] & 0x20) != 0)
                {
                    payload = ts_buf + ts_buf[4] + 5;
                }
                else
                {
                    payload = ts_buf + 4;
                }

                // If the adaptation field fills or overruns the 188-byte packet, no payload is
                // left, so the packet ends here.
                if (payload >= ts_buf + 188)
                {
                    return;
                }

                // When the payload unit start bit is set, the first payload byte is a pointer
                // field. It gives the number of bytes of the earlier section that come before the
                // new one.
                if ((ts_buf[1] & 0x40) != 0)
                {
                    int pointerField = *payload;
                    // A pointer field above 178 ends the packet with nothing stored and the
                    // waiting flag unchanged.
                    if (pointerField <= 178)
                    {
                        byte* sectionStart = payload + pointerField + 1;
                        payload++;
                        byte* next;
                        // If the reader is not waiting, a section is already being collected, so
                        // reading continues just after the pointer byte and the tail of that
                        // section is kept. If it is waiting, the tail belongs to a section whose
                        // start was never buffered, so reading jumps ahead. For example, a pointer
                        // of 10 puts sectionStart at payload + 11.
                        if (*(byte*)((byte*)c + 36) == 0)
                        {
                            next = payload;
                        }
                        else
                        {
                            next = sectionStart;
                        }

                        // In either case a section start has now been seen, so the waiting flag is
                        // cleared on the next line.
                        payload = next;
                        *(sbyte*)((byte*)c + 36) = 0;
                    }
                    else
                    {
                        return;
                    }
                }

                // While the reader is still waiting, nothing is stored. Packets without the unit
                // start bit are ignored until one with the bit arrives.
                if (*(byte*)((byte*)c + 36) == 0)
                {
                    // The remaining bytes run from the payload position to the end of the packet.
                    // For example, a payload at ts_buf + 12 leaves 188 - 12 = 176.
                    int remaining = (int)(ts_buf - payload + 188);
                    // If fewer than 4 bytes remain, nothing is appended and ety is not called.
                    if (remaining >= 4)
                    {
                        // The bytes are appended to the ring buffer at offset 4, the same one that
                        // Reset and the gap handling empty. ety(c) is then called after every
                        // append.
                        esa((CRingBuffer*)((byte*)c + 4), payload, remaining);
                        ety(c);
                    }

                    return;
                }
            }
        }
    }

    internal static unsafe IFilterMapper2** AddressOf(DataDeviceFilters* c)
    {
        // Returns the wrapper's own address so that a mapper interface pointer can be written into
        // it.
        return (IFilterMapper2**)(void*)c;
    }

    internal static unsafe IEnumMoniker* Get(FilterList* c)
    {
        return *(IEnumMoniker**)c;
    }

    /// <summary>
    /// Swaps the two stored enumerator pointers directly. No reference count changes, so each
    /// wrapper takes over the other's pointer.
    /// </summary>
    internal static unsafe void Swap(FilterList* c, FilterList* other)
    {
        IEnumMoniker* num = *(IEnumMoniker**)c;
        *(IEnumMoniker**)c = *(IEnumMoniker**)other;
        *(IEnumMoniker**)other = num;
    }

    /// <summary>
    /// This has the same contract as MemMoveChecked.
    /// </summary>
    internal static unsafe int MemMoveChecked4(void* _Destination, uint _DestinationSize, void* _Source, uint _SourceSize)
    {
        if (_SourceSize == 0u)
        {
            return 0;
        }

        if (_Destination == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }

        if (_Source == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }

        if (_DestinationSize < _SourceSize)
        {
            *_errno() = 34;
            _invalid_parameter_noinfo();
            return 34;
        }

        memmove(_Destination, _Source, _SourceSize);
        return 0;
    }

    /// <summary>
    /// This has the same contract as MemMoveChecked.
    /// </summary>
    internal static unsafe int MemMoveChecked5(void* _Destination, uint _DestinationSize, void* _Source, uint _SourceSize)
    {
        if (_SourceSize == 0u)
        {
            return 0;
        }

        if (_Destination == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }

        if (_Source == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }

        if (_DestinationSize < _SourceSize)
        {
            *_errno() = 34;
            _invalid_parameter_noinfo();
            return 34;
        }

        memmove(_Destination, _Source, _SourceSize);
        return 0;
    }

    internal static unsafe sbyte* strrchr(sbyte* _String, int _Ch)
    {
        // Passes both arguments unchanged to fiw and returns its result.
        return fiw(_String, _Ch);
    }

    /// <summary>
    /// This has the same contract as MemMoveChecked.
    /// </summary>
    internal static unsafe int MemMoveChecked6(void* _Destination, uint _DestinationSize, void* _Source, uint _SourceSize)
    {
        if (_SourceSize == 0u)
        {
            return 0;
        }

        if (_Destination == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }

        if (_Source == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }

        if (_DestinationSize < _SourceSize)
        {
            *_errno() = 34;
            _invalid_parameter_noinfo();
            return 34;
        }

        memmove(_Destination, _Source, _SourceSize);
        return 0;
    }

    internal static unsafe void AtlRaiseException(uint dwExceptionCode, uint dwExceptionFlags)
    {
        // Raises the exception with no arguments, passing 0 as the count and null as the argument
        // array.
        RaiseException(dwExceptionCode, dwExceptionFlags, 0u, null);
    }

    /// <summary>
    /// Does no work. The critical section is deleted only through Term.
    /// </summary>
    internal static unsafe void Destruct(CComCriticalSection* c)
    {
    }

    internal static unsafe int Init(CComCriticalSection* c)
    {
        uint error = 0u;
        int hr = 0;
        // fgk returning 0 signals failure. On success hr stays 0.
        if (fgk((_RTL_CRITICAL_SECTION*)c, 0u, 0u) == 0)
        {
            error = GetLastError();
            uint fromWin32;
            // Converts a Win32 code into an HRESULT. A value that is zero or negative as an int
            // passes through as is; otherwise its low 16 bits go into 0x8007xxxx, so error 8
            // becomes 0x80070008.
            if ((int)error <= 0)
            {
                fromWin32 = error;
            }
            else
            {
                fromWin32 = ((error & 0xFFFF) | 0x80070000u);
            }

            hr = (int)fromWin32;
        }

        return hr;
    }

    internal static unsafe int Term(CComCriticalSection* c)
    {
        // Deletes the section and returns 0 in every case.
        DeleteCriticalSection((_RTL_CRITICAL_SECTION*)c);
        return 0;
    }

    internal static unsafe HINSTANCE__* GetModuleInstance(CAtlBaseModule* c)
    {
        // Reads the module instance handle from offset 4.
        return *(HINSTANCE__**)((byte*)c + 4);
    }

    internal static unsafe CComBSTR* Construct(CComBSTR* c, CComBSTR* src)
    {
        char* copy = Copy(src);
        *(char**)c = copy;
        // A non-null source that gives a null copy means the allocation failed, so dcs is called
        // with a failure code. A null source gives a null copy with no error.
        if (*(IntPtr*)src != IntPtr.Zero && copy == null)
        {
            dcs(-2147024882);
        }

        return c;
    }

    internal static unsafe char* Copy(CComBSTR* c)
    {
        char* str = *(char**)c;
        // A null BSTR copies to null, not to an empty string.
        if (str == null)
        {
            return null;
        }

        if (str != null)
        {
            // The copy uses the byte length from the source's own length prefix. That keeps
            // embedded null characters and odd byte counts that a copy up to the first null would
            // lose.
            return SysAllocStringByteLen((sbyte*)str, SysStringByteLen(str));
        }

        return SysAllocStringByteLen(null, 0u);
    }

    internal static unsafe CComVariant* Construct(CComVariant* c, CComVariant* varSrc)
    {
        *(short*)c = 0;
        int hr = VariantCopy((tagVARIANT*)c, (tagVARIANT*)varSrc);
        if (hr < 0)
        {
            *(short*)c = 10;
            *(int*)((byte*)c + 8) = hr;
            dcs(hr);
        }

        return c;
    }

    internal static unsafe int Copy(CComVariant* c, tagVARIANT* pSrc)
    {
        // Returns VariantCopy's HRESULT unchanged, without the error tagging that Construct and
        // InternalCopy apply.
        return VariantCopy((tagVARIANT*)c, pSrc);
    }

    /// <summary>
    /// The error handling is the same as in the CComVariant Construct, but the destination must already hold a valid
    /// variant.
    /// </summary>
    internal static unsafe void InternalCopy(CComVariant* c, tagVARIANT* pSrc)
    {
        int hr = VariantCopy((tagVARIANT*)c, pSrc);
        if (hr < 0)
        {
            *(short*)c = 10;
            *(int*)((byte*)c + 8) = hr;
            dcs(hr);
        }
    }

    internal static unsafe CHandle* Construct(CHandle* c, CHandle* h)
    {
        // Moves ownership: the source value is read, the source is zeroed, and the value is stored
        // in c. Afterwards exactly one object holds the handle.
        IntPtr intPtr = *(IntPtr*)h;
        *(IntPtr*)h = IntPtr.Zero;
        *(IntPtr*)c = intPtr;
        return c;
    }

    /// <summary>
    /// Stores h as given. The previous value is neither returned nor released.
    /// </summary>
    internal static unsafe void Attach(CHandle* c, void* h)
    {
        *(void**)c = h;
    }

    internal static unsafe void* Detach(CHandle* c)
    {
        // Returns the held value and leaves the object holding null, so the caller now owns the
        // handle.
        void* result = *(void**)c;
        *(void**)c = null;
        return result;
    }

    internal static unsafe CAtlReleaseManagedClassFactories* Construct(CAtlReleaseManagedClassFactories* c)
    {
        // Returns c without writing any field.
        return c;
    }

    internal static unsafe void RegisterAtExit()
    {
        // Registers ewr to run at exit through _atexit_m. Each call adds one more registration.
        _atexit_m((delegate*<void>)(&ewr));
    }

    internal static unsafe CRegKey* Construct(CRegKey* c, CRegKey* key)
    {
        // Moves the key. The handle at 0, the uint at 4 and the pointer at 8 are read before the
        // source is cleared, so the values survive even when c and key are the same address.
        uint num = *(uint*)((byte*)key + 4);
        CAtlTransactionManager* ptr = *(CAtlTransactionManager**)((byte*)key + 8);
        HKEY__* value = *(HKEY__**)key;
        *(IntPtr*)key = IntPtr.Zero;
        *(int*)((byte*)key + 4) = 0;
        *(IntPtr*)((byte*)key + 8) = IntPtr.Zero;
        *(HKEY__**)c = value;
        *(uint*)((byte*)c + 4) = num;
        *(CAtlTransactionManager**)((byte*)c + 8) = ptr;
        return c;
    }

    internal static unsafe HKEY__* Detach(CRegKey* c)
    {
        // Returns the handle and clears all three fields, so the object no longer refers to the
        // key.
        HKEY__* result = *(HKEY__**)c;
        *(IntPtr*)c = IntPtr.Zero;
        *(int*)((byte*)c + 4) = 0;
        *(IntPtr*)((byte*)c + 8) = IntPtr.Zero;
        return result;
    }

    internal static unsafe void Attach(CRegKey* c, HKEY__* hKey)
    {
        *(HKEY__**)c = hKey;
        *(int*)((byte*)c + 4) = 0;
        *(IntPtr*)((byte*)c + 8) = IntPtr.Zero;
    }

    internal static unsafe int AtlWinModuleInit(_ATL_WIN_MODULE70* pWinModule)
    {
        // A null module and a module whose first int is not 44 both return the same negative
        // HRESULT, and neither touches any field.
        if (pWinModule == null)
        {
            return -2147024809;
        }

        if (*(int*)pWinModule != 44)
        {
            return -2147024809;
        }

        *(int*)((byte*)pWinModule + 28) = 0;
        return Init((CComCriticalSection*)((byte*)pWinModule + 4));
    }

    internal static unsafe CAtlStringMgrStaticInitializer* Construct(CAtlStringMgrStaticInitializer* c)
    {
        // Calls dcl and returns c. InitializeStringMgr makes the same call without an object.
        dcl();
        return c;
    }

    internal static unsafe void InitializeStringMgr()
    {
        dcl();
    }

    internal static unsafe ushort* GetAt(AtlStringPtrTraits* c, int nIndex)
    {
        // The index is checked against the count at offset 4. Elements are 2 bytes, so index 3
        // maps to base + 6.
        if (nIndex >= 0 && nIndex < *(int*)((byte*)c + 4))
        {
            return (ushort*)(*(byte**)c + nIndex * 2);
        }

        // An index out of range raises an exception. The null return comes only after that raise.
        AtlRaiseException(3221225612u, 1u);
        return null;
    }

    internal static unsafe void RemoveAll(AtlStringPtrTraits* c)
    {
        // The block is freed only when it is non-null, and its pointer is cleared. The fields at 4
        // and 8 are then zeroed in any case, so RemoveAll can safely run twice.
        void* num = *(void**)c;
        if (num != null)
        {
            free(num);
            *(IntPtr*)c = IntPtr.Zero;
        }

        *(int*)((byte*)c + 4) = 0;
        *(int*)((byte*)c + 8) = 0;
    }

    internal static unsafe int GetSize(AtlStringPtrTraits* c)
    {
        // Returns the count at offset 4, the same bound that GetAt checks against.
        return *(int*)((byte*)c + 4);
    }

    internal static unsafe AtlStringPtrTraits* Construct(AtlStringPtrTraits* c)
    {
        *(int*)c = 0;
        *(int*)((byte*)c + 4) = 0;
        *(int*)((byte*)c + 8) = 0;
        return c;
    }

    internal static unsafe CAuQueryAudioCategoryExtractor* Construct(CAuQueryAudioCategoryExtractor* c, char* pszCategoryName)
    {
        // Returns c unchanged and never reads pszCategoryName. The CAuQuery constructors that
        // follow all do the same.
        return c;
    }

    internal static unsafe CAuQueryAudioCodecExtractor* Construct(CAuQueryAudioCodecExtractor* c, char* pszCategoryName)
    {
        return c;
    }

    internal static unsafe CAuQueryAudioCompressorExtractor* Construct(CAuQueryAudioCompressorExtractor* c, char* pszCategoryName)
    {
        return c;
    }

    internal static unsafe CAuQueryAudioRendererExtractor* Construct(CAuQueryAudioRendererExtractor* c, char* pszCategoryName)
    {
        return c;
    }

    internal static unsafe CAuQueryDevExtractor* Construct(CAuQueryDevExtractor* c, char* pszCategoryName)
    {
        return c;
    }

    internal static unsafe CAuQueryEncAudioExtractor* Construct(CAuQueryEncAudioExtractor* c, char* pszCategoryName)
    {
        return c;
    }

    internal static unsafe CAuQueryEncAudioMuxExtractor* Construct(CAuQueryEncAudioMuxExtractor* c, char* pszCategoryName)
    {
        return c;
    }

    internal static unsafe CAuQueryEncAudioVideoExtractor* Construct(CAuQueryEncAudioVideoExtractor* c, char* pszCategoryName)
    {
        return c;
    }

    internal static unsafe CAuQueryEncAudioVideoInterleaveExtractor* Construct(CAuQueryEncAudioVideoInterleaveExtractor* c, char* pszCategoryName)
    {
        return c;
    }

    internal static unsafe CAuQueryEncMuxExtractor* Construct(CAuQueryEncMuxExtractor* c, char* pszCategoryName)
    {
        return c;
    }

    internal static unsafe CAuQueryEncTextExtractor* Construct(CAuQueryEncTextExtractor* c, char* pszCategoryName)
    {
        return c;
    }

    internal static unsafe CAuQueryEncVideoExtractor* Construct(CAuQueryEncVideoExtractor* c, char* pszCategoryName)
    {
        return c;
    }

    internal static unsafe CAuQueryKeyExtractor* Construct(CAuQueryKeyExtractor* c, char* pszCategoryName)
    {
        return c;
    }

    internal static unsafe CAuQueryMPEG2_SPDIF_MicroExtractor* Construct(CAuQueryMPEG2_SPDIF_MicroExtractor* c, char* pszCategoryName)
    {
        return c;
    }

    internal static unsafe CAuQueryMPEG2_VideoExtractor* Construct(CAuQueryMPEG2_VideoExtractor* c, char* pszCategoryName)
    {
        return c;
    }

    internal static unsafe CAuQueryMuxHandlerExtractor* Construct(CAuQueryMuxHandlerExtractor* c, char* pszCategoryName)
    {
        return c;
    }

    internal static unsafe CAuQueryProEncAuxAudioConfigurationExtractor* Construct(CAuQueryProEncAuxAudioConfigurationExtractor* c, char* pszCategoryName)
    {
        return c;
    }

    internal static unsafe CAuQueryProEncAuxAudioExtractor* Construct(CAuQueryProEncAuxAudioExtractor* c, char* pszCategoryName)
    {
        return c;
    }

    internal static unsafe CAuQueryProEncAuxVideoConfigurationExtractor* Construct(CAuQueryProEncAuxVideoConfigurationExtractor* c, char* pszCategoryName)
    {
        return c;
    }

    internal static unsafe CAuQueryProEncAuxVideoExtractor* Construct(CAuQueryProEncAuxVideoExtractor* c, char* pszCategoryName)
    {
        return c;
    }

    internal static unsafe CAuQueryProEncContainerConfigurationExtractor* Construct(CAuQueryProEncContainerConfigurationExtractor* c, char* pszCategoryName)
    {
        return c;
    }

    internal static unsafe CAuQueryProEncContainerExtractor* Construct(CAuQueryProEncContainerExtractor* c, char* pszCategoryName)
    {
        return c;
    }

    internal static unsafe CAuQueryVBICodecExtractor* Construct(CAuQueryVBICodecExtractor* c, char* pszCategoryName)
    {
        return c;
    }

    internal static unsafe void Destruct(AtlStringPtrTraits* c)
    {
        // Destruction is just RemoveAll, so the block is freed and all three fields are zeroed.
        RemoveAll(c);
    }

    /// <summary>
    /// This has the same contract as MemMoveChecked.
    /// </summary>
    internal static unsafe int MemMoveChecked7(void* _Destination, uint _DestinationSize, void* _Source, uint _SourceSize)
    {
        if (_SourceSize == 0u)
        {
            return 0;
        }

        if (_Destination == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }

        if (_Source == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }

        if (_DestinationSize < _SourceSize)
        {
            *_errno() = 34;
            _invalid_parameter_noinfo();
            return 34;
        }

        memmove(_Destination, _Source, _SourceSize);
        return 0;
    }

    internal static unsafe VMR9_Player* Get(VMR9PlayerPtr* c)
    {
        // Reads the stored player pointer without changing it.
        return *(VMR9_Player**)c;
    }

    internal static unsafe DefaultPresenter* Get(VMR9AP* c)
    {
        // Reads the first field of VMR9AP as a DefaultPresenter pointer.
        return *(DefaultPresenter**)c;
    }

    internal static unsafe SafeVMR9CritSec* Construct(SafeVMR9CritSec* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe UnknownPtr* Construct(UnknownPtr* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe VMR9PlayerPtr* Construct(VMR9PlayerPtr* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe VMR9AP* Construct(VMR9AP* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe NoAddRefIMFVideoMixerControl* GetNoAddRef(SafeIMFVideoMixerControl* c)
    {
        // Returns the stored mixer control pointer typed as the wrapper, and leaves the slot
        // unchanged.
        return *(NoAddRefIMFVideoMixerControl**)c;
    }

    internal static unsafe IMFVideoMixerControl** AddressOf(SafeIMFVideoMixerControl* c)
    {
        // Returns the slot's address for use as an out-parameter, like the other AddressOf
        // helpers.
        return (IMFVideoMixerControl**)(void*)c;
    }

    internal static unsafe SMSFilterUniquePtr* Construct(SMSFilterUniquePtr* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe NoAddRefIMFVideoMixerBitmap* GetNoAddRef(SafeIMFVideoMixerBitmap* c)
    {
        return *(NoAddRefIMFVideoMixerBitmap**)c;
    }

    internal static unsafe IMFVideoMixerBitmap** AddressOf(SafeIMFVideoMixerBitmap* c)
    {
        return (IMFVideoMixerBitmap**)(void*)c;
    }

    internal static unsafe SafeSMSBitmap* Construct(SafeSMSBitmap* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsEqual(SafeIMFVideoDisplayControl* c, IMFVideoDisplayControl* pT)
    {
        // Compares addresses only, like the other IsEqual helpers.
        return *(IntPtr*)c == (IntPtr)(void*)pT;
    }

    internal static unsafe NoAddRefIMFVideoDisplayControl* GetNoAddRef(SafeIMFVideoDisplayControl* c)
    {
        return *(NoAddRefIMFVideoDisplayControl**)c;
    }

    internal static unsafe IMFVideoDisplayControl** AddressOf(SafeIMFVideoDisplayControl* c)
    {
        return (IMFVideoDisplayControl**)(void*)c;
    }

    internal static unsafe SafeMFVideoRenderer* Construct(SafeMFVideoRenderer* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe NoAddRefAMMultiMediaStream* GetNoAddRef(SafeAMMultiMediaStream* c)
    {
        // Reads the stored stream pointer as the wrapper type.
        return *(NoAddRefAMMultiMediaStream**)c;
    }

    internal static unsafe NoAddRefIGraphBuilder* GetNoAddRef(SafeIGraphBuilder* c)
    {
        return *(NoAddRefIGraphBuilder**)c;
    }

    internal static unsafe SafeIMFVideoMixerControl* Construct(SafeIMFVideoMixerControl* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe SafeIMFVideoMixerBitmap* Construct(SafeIMFVideoMixerBitmap* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe SafeIMFVideoDisplayControl* Construct(SafeIMFVideoDisplayControl* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe SafeIMFAudioStreamVolume* Construct(SafeIMFAudioStreamVolume* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe SafeIMFSimpleAudioVolume* Construct(SafeIMFSimpleAudioVolume* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe SafeAMMultiMediaStream* Construct(SafeAMMultiMediaStream* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe SafeIGraphBuilder* Construct(SafeIGraphBuilder* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        // Leaves the graph builder slot null until something is written into it, for example
        // through an out-parameter.
        return c;
    }

    /// <summary>
    /// This has the same contract as MemMoveChecked.
    /// </summary>
    internal static unsafe int MemMoveChecked8(void* _Destination, uint _DestinationSize, void* _Source, uint _SourceSize)
    {
        if (_SourceSize == 0u)
        {
            return 0;
        }

        if (_Destination == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }

        if (_Source == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }

        if (_DestinationSize < _SourceSize)
        {
            *_errno() = 34;
            _invalid_parameter_noinfo();
            return 34;
        }

        memmove(_Destination, _Source, _SourceSize);
        return 0;
    }

    internal static unsafe NoAddRefIFilterGraph* GetNoAddRef(SafeIFilterGraph* c)
    {
        // Returns the filter graph slot typed as the wrapper.
        return *(NoAddRefIFilterGraph**)c;
    }

    internal static unsafe NoAddRefDrmContentEnablerActivationState* GetNoAddRef(SafeDrmContentEnablerActivationState* c)
    {
        return *(NoAddRefDrmContentEnablerActivationState**)c;
    }

    internal static unsafe SafeGraphControl* Construct(SafeGraphControl* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe SafeIDrmEnablerOutput* Construct(SafeIDrmEnablerOutput* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe SafeIFilterGraph* Construct(SafeIFilterGraph* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        return c;
    }

    internal static unsafe SafeDrmContentEnablerActivationState* Construct(SafeDrmContentEnablerActivationState* c)
    {
        *(IntPtr*)c = IntPtr.Zero;
        // Zeros the activation state slot and returns c, so the call can sit inside an expression.
        return c;
    }
}
