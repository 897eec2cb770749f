/*
 * Provides unmanaged UTF-16 string buffers and a lock-free, segmented queue that moves strings
 * between threads through those buffers. It also has small helpers for full-width digits, display
 * width, desktop shortcuts, the executable's icon and running a command through the shell.
 * StringBuffer owns a block from Marshal.AllocHGlobal and tracks its own length. StringQueue
 * stores each string as a count char followed by its chars and copies it out into any
 * IStringBuffer. A drained head segment of the queue is zeroed and linked back at the end of the
 * chain for reuse. Buffers and queues must be disposed to release native memory, and StringBuffer
 * also frees its block in its finalizer.
 */
namespace Component
{
	using System;
	using System.IO;
	using System.Windows.Forms;
	using System.Data.SqlClient;
	using System.Data.OleDb;
	using System.Diagnostics;
	using System.Configuration;
	using System.Drawing;
	using System.Globalization;
	using System.Threading;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	#region "【ＵＴＦ１６のままの文字列バッファの共通部分】"
	//
	//  【ＵＴＦ１６のままの文字列バッファの共通部分】
	//
	//  StringQueue はこの形で文字列を受け渡す
	//
	public unsafe interface IStringBuffer
	{
		/// <summary>
		/// Points at the first UTF-16 unit; only the first Length units are meaningful, and
		/// StringQueue reads and writes through this pointer directly.
		/// </summary>
		char* Buffer { get; }
		int Length { get; }
		/// <summary>
		/// Replaces the whole content with Width units starting at lpText + OfIndex; StringQueue
		/// calls this to hand out a taken record.
		/// </summary>
		void Set(char* lpText, int OfIndex, int Width);
		/// <summary>
		/// TryDequeue and TryPeek call this when nothing could be taken, so the caller's buffer
		/// ends up empty.
		/// </summary>
		void Clear();
	}
	#endregion

	#region "【ＵＴＦ１６のままの文字列バッファ】"
	//
	//  【ＵＴＦ１６のままの文字列バッファ】
	//
	public sealed unsafe class StringBuffer : IDisposable, IStringBuffer
	{
		//----------------------------------------------------------------------
		private const int	DEFAULT_CAPACITY	= 256;

		#region "変数の宣言と初期化"
		/// <summary>
		/// Native block from Marshal.AllocHGlobal; it is IntPtr.Zero only after disposal.
		/// </summary>
		private	IntPtr	_Buffer		= IntPtr.Zero;
		/// <summary>
		/// Capacity in chars, a multiple of four after AllocBuffer or ReallocBuffer.
		/// </summary>
		private	int		_Capacity;
		/// <summary>
		/// Count of valid chars; Capacity may be larger.
		/// </summary>
		private	int		_Length;
		private	char	_ForSplit	= ',';
		/// <summary>
		/// _ForSplit is inserted between strings by Add and used by Split; _CanSplit is 0 or 1 so
		/// it can be added straight to a required capacity as the delimiter's one slot.
		/// </summary>
		private	int		_CanSplit	= 0;
		#endregion

		#region "生成"
		public StringBuffer() : this(-1)
		{
		}
		/// <summary>
		/// A zero or negative capacity falls back to 256 chars; new StringBuffer(5) allocates 8
		/// chars after rounding.
		/// </summary>
		public StringBuffer(int Capacity)
		{
			if (Capacity <= 0)
				Capacity = DEFAULT_CAPACITY;
			//
			this.AllocBuffer(Capacity);
			this._Length = 0;
		}
		#endregion

		#region "消滅"
		/// <summary>
		/// 確保したメモリー空間を解放する
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			System.GC.SuppressFinalize(this);
		}

		/// <summary>
		/// 確保したメモリー空間を解放する
		/// </summary>
		/// <param name="disposing">明示的に開放</param>
		private void Dispose(bool disposing)
		{
			// The zero check makes repeated calls harmless, so the block is freed once.
			if (this._Buffer != IntPtr.Zero) {
				Marshal.FreeHGlobal(this._Buffer);
				this._Buffer = IntPtr.Zero;
			}
		}

		/// <summary>
		/// 確保したメモリー空間を解放する
		/// </summary>
		~StringBuffer()
		{
			this.Dispose(false);
		}
		#endregion

		#region "属性を取得する"
		/// <summary>
		/// Raw pointer into the native block; Add and Set with a larger width can reallocate it, so
		/// it must not be kept across those calls.
		/// </summary>
		public char* Buffer
		{
			get
			{
				return (char*)this._Buffer;
			}
		}

		public IntPtr IntPtrBuffer
		{
			get
			{
				return this._Buffer;
			}
		}

		public int Capacity
		{
			get
			{
				return this._Capacity;
			}
		}

		public int Length
		{
			get
			{
				return this._Length;
			}
			// The setter only changes the count of valid chars; no chars are written or moved.
			set
			{
				this._Length = value;
			}
		}
		#endregion

		#region "クリアする"
		/// <summary>
		/// 文字情報をクリアする
		/// </summary>
		public void Clear()
		{
			// Clearing keeps the native block and its capacity, so later adds reuse it.
			if (this._Length != 0) {
				this._Length = 0;
			}
		}
		#endregion

		#region "文字列に変換する"
		/// <summary>
		/// Copies the first Length chars into a new managed string; an empty buffer yields
		/// string.Empty.
		/// </summary>
		public override string ToString()
		{
			if (this._Length > 0)
				return new string(this.Buffer, 0, this._Length);
			//
			return string.Empty;
		}
		#endregion

		#region "指定文字を検索する"
		/// <summary>
		/// Returns the index of the first Key at or after Index, or -1 when it is absent or Index
		/// is negative.
		/// </summary>
		public int IndexOf(char Key, int Index)
		{
			return StringBuffer.ScanHelper(Key, this, Index);
		}
		public int IndexOf(char Key)
		{
			return StringBuffer.ScanHelper(Key, this, 0);
		}
		#endregion

		#region "切り出し"
		//
		//  ※	渡された範囲情報に誤りでもあったら、エラー箇所では空文字列を返す
		//
		public string Substring(int Index)
		{
			// Out-of-range arguments give string.Empty rather than an exception, via Substr.
			return this.Substr(Index, this._Length - Index);
		}
		public string Substring(int Index, int Width)
		{
			return this.Substr(Index, Width);
		}
		#endregion

		#region "1文字単位の編集"
		/// <summary>
		/// Grows to Length + 1 rounded up to a multiple of four, so once full, at most one
		/// reallocation happens per four single-char adds.
		/// </summary>
		public StringBuffer Add(char Value)
		{
			if (this._Capacity == this._Length)
				this.ReallocBuffer(this._Length + 1);
			//
			this.Buffer[this._Length] = Value;
			this._Length++;
			return this;
		}

		/// <summary>
		/// Reads outside 0 to Length-1 return '\0' and writes there are ignored, so the indexer
		/// never touches chars beyond the valid content.
		/// </summary>
		[IndexerName("Chars")]
		public char this[int Index]
		{
			get	// 特定の位置の文字を取得する
			{
				char Value = '\0';
				//
				if (0 <= Index && Index < this._Length)
					Value = this.Buffer[Index];
				//
				return Value;
			}
			set	// 特定の位置に文字を設定する
			{
				if (0 <= Index && Index < this._Length)
					this.Buffer[Index] = value;
			}
		}

		public char First()	// 先頭を取得する
		{
			char Value = '\0';
			//レングスが0より大きいとき
			if (this._Length > 0)
			{
				//頭の文字を取得する
				Value = this.Buffer[0];
			}//レングスが0より大きいとき
			//返す
			return Value;
		}

		public char Last()	// 末尾位置を取得する
		{
			char Value = '\0';
			//レングスが0より大きいとき
			if (this._Length > 0)
			{
				//末尾の文字を取得する
				Value = this.Buffer[this._Length-1];
			}//レングスが0より大きいとき
			//返す
			return Value;
		}
		#endregion

		#region "文字列単位で編集するとき"
		public void SetSplitDelimiter(char Delimiter, bool Do)
		{
			this._ForSplit	= Delimiter;
			// Do is stored as 1 or 0, which both turns delimiter insertion on in Add and reserves
			// its slot in the capacity check.
			this._CanSplit	= Convert.ToInt32(Do);
		}
		//
		//  文字列の自動追加
		//
		public StringBuffer Add(string Value)
		{
			// Capacity is checked against current length, new chars and one delimiter slot when
			// splitting is on; with Length 3, Value "ab" and splitting on, 6 chars are needed,
			// which reallocates to 8 if Capacity is 4.
			int Length	= Value.Length;
			//
			if (this._Capacity < (this._Length + Length + this._CanSplit))
				this.ReallocBuffer(this._Length + Length + this._CanSplit);
			//
			if (this._Length > 0  &&  this._CanSplit > 0)
			{
				// The delimiter goes only between items, never before the first, so "a" then "b"
				// gives "a,b" with the default comma.
				this.Buffer[this._Length] = this._ForSplit;
				this._Length++;
			}
			//
			fixed (char* lpHead = Value)
			{
				// Value is pinned by fixed so its chars can be copied straight into the native
				// block.
				StringBuffer.CopyHelper(lpHead, this.Buffer + this._Length, Length);
			}
			//
			this._Length += Length;
			return this;
		}
		//
		//  文字列の定位置にコピーするとき（周囲を汚さない）
		//
		public void Copy(int Index, string Value)
		{
			int Width = Value.Length;
			fixed (char* lpText = Value)
			{
				// Overwrites in place without changing Length; the whole range must already lie
				// inside the current content or nothing happens.
				this.Copy(Index, lpText, Width, 0, Width);
			}
		}
		//
		//  文字列のコピー
		//
		public void Copy(int Index, string Text, int OfIndex, int Width)
		{
			fixed (char* lpText = Text)
			{
				this.Copy(Index, lpText, Text.Length, OfIndex, Width);
			}
		}
		//
		//  文字列の部分設定
		//
		public void Set(string Value)
		{
			fixed (char* lpValue = Value)
			{
				this.Set(lpValue, 0, Value.Length);
			}
		}
		/// <summary>
		/// A range outside Text leaves the buffer unchanged.
		/// </summary>
		public void Set(string Text, int OfIndex, int Width)
		{
			if (0 <= OfIndex  &&  (OfIndex + Width) <= Text.Length)
			{
				fixed (char* lpText = Text)
				{
					this.Set(lpText, OfIndex, Width);
				}
			}
			//
			//  エラーの場合、何もしてあげない
			//
		}
		#endregion

		#region "バッファで編集するとき"
		//
		//  バッファの自動追加
		//
		public StringBuffer Add(IStringBuffer Value)
		{
			// Same growth and delimiter rules as Add(string), but chars are read straight from
			// Value's native pointer.
			int Length	= Value.Length;
			//
			if (this._Capacity < (this._Length + Length + this._CanSplit))
				this.ReallocBuffer(this._Length + Length + this._CanSplit);
			//
			if (this._Length > 0  &&  this._CanSplit > 0)
			{
				this.Buffer[this._Length] = this._ForSplit;
				this._Length++;
			}
			//
			StringBuffer.CopyHelper(
					Value.Buffer, this.Buffer + this._Length, Length);
			//
			this._Length += Length;
			return this;
		}
		//
		//  バッファの定位置にコピーするとき（周囲を汚さない）
		//
		public void Copy(int Index, IStringBuffer Value)
		{
			int Length = Value.Length;
			this.Copy(Index, Value.Buffer,  Length, 0, Length);
		}
		//
		//  バッファのコピー
		//
		public void Copy(int Index, IStringBuffer Text, int OfIndex, int Width)
		{
			this.Copy(Index, Text.Buffer, Text.Length, OfIndex, Width);
		}
		//
		//  バッファの部分設定
		//
		public void Set(IStringBuffer Value)
		{
			this.Set(Value.Buffer, 0, Value.Length);
		}
		public void Set(IStringBuffer Text, int OfIndex, int Width)
		{
			if (0 <= OfIndex  &&  (OfIndex + Width) <= Text.Length)
			{
				this.Set(Text.Buffer, OfIndex, Width);
			}
			//
			//  エラーの場合、何もしてあげない
			//
		}
		/// <summary>
		/// Growth goes through AllocBuffer, which frees the old block without copying because the
		/// whole content is replaced; Length becomes Width, even when Width is zero.
		/// </summary>
		public void Set(char* lpText, int OfIndex, int Width)
		{
			if (Width >= 0)	// 負値はエラーなので編集しない
			{
				if (this._Capacity < Width)
				{
					this.AllocBuffer(Width);
				}
				//
				StringBuffer.CopyHelper(lpText + OfIndex, this.Buffer, Width);
				//
				if (this._Length != Width)
				{
					this._Length = Width;
				}
			}
		}
		/// <summary>
		/// Writes exactly Length chars to lpText with no terminating zero; the destination must
		/// hold at least that many.
		/// </summary>
		public void CopyTo(IntPtr lpText)
		{
			StringBuffer.CopyHelper((char*)this._Buffer, (char*)lpText, this._Length);
		}
		/// <summary>
		/// Copies a zero-terminated UTF-16 string but never grows: it stops at the first '\0' or at
		/// Capacity, so a longer source is cut to Capacity chars.
		/// </summary>
		public void Set(IntPtr lpText)
		{
			int nCapacity	= this._Capacity;
			char* lpSource	= (char*)lpText;
			char* lpDest	= (char*)this._Buffer;
			//
			int offset;
			for (offset=0; offset<nCapacity; offset++)
			{
				if (lpSource[offset] == '\0')
					break;

				lpDest[offset] = lpSource[offset];
			}
			this._Length = offset;
		}
		#endregion

		#region "文字列のブロック化"
		/// <summary>
		/// Walks delimiter-separated items: Index and Width describe the previous item and are
		/// replaced by the next one, starting from Index -1 and Width 0. For "ab,c" the calls give
		/// (0,2), then (3,1), then false with (-1,0); an empty item between adjacent delimiters
		/// comes back with Width 0.
		/// </summary>
		public bool Split(ref int Index, ref int Width)
		{
			int CanRead	= Index + Width;
			int Length	= this.Length;
			//
			if (CanRead < Length) {
				CanRead++;
				Index		= CanRead;
				//
				int Num		= 0;
				char* _Buff	= this.Buffer;
				for (; CanRead < Length; CanRead++) {
					if (_Buff[CanRead] == this._ForSplit)
					{
						break;
					}
					else
					{
						Num++;
					}
				}
				Width		= Num;
				return true;
			} else {
				Index = -1;
				Width = 0;
				return false;
			}
		}
		#endregion

		//
		//  要確保領域
		//

		#region "メモリー空間を新規に確保しなおす"
		private void AllocBuffer(int Capacity)
		{
			// Rounds up to a multiple of four, so 10 becomes 12; the old block is freed and its
			// chars are not kept.
			Capacity = (Capacity + 3) / 4 * 4;
			if (this._Buffer != IntPtr.Zero)	// 既に確保しておったら
				Marshal.FreeHGlobal(this._Buffer);
			//
			this._Buffer = Marshal.AllocHGlobal(Capacity * sizeof(char));
			this._Capacity = Capacity;
		}
		//
		private void ReallocBuffer(int Capacity)
		{
			// The new block is allocated first and the current Length chars are copied before the
			// old one is freed, so content survives growth.
			Capacity	= (Capacity + 3) / 4 * 4;
			IntPtr		newBuffer = Marshal.AllocHGlobal(Capacity * sizeof(char));
			//
			if (this._Buffer != IntPtr.Zero) { // 既に確保しておったら
				if (this._Length > 0)
				{
					StringBuffer.CopyHelper((char*)this._Buffer, (char*)newBuffer, this._Length);
				}
				Marshal.FreeHGlobal(this._Buffer);
			}
			this._Buffer	= newBuffer;
			this._Capacity	= Capacity;
		}
		#endregion

		#region "文字列のコピー"
		private void Copy(int Index,
				char* lpText, int OfLength, int OfIndex, int Width)
		{
			// Both the source range and the destination range must be in bounds; the destination
			// is bounded by Length, not Capacity, so Copy never extends the content.
			if ((0 <= OfIndex)
					&&  ((OfIndex + Width) <= OfLength)
					&&  ((0 <= Index)
						&&  ((Index + Width) <= this._Length))
			)
			{
				StringBuffer.CopyHelper(lpText + OfIndex, this.Buffer + Index, Width);
			}
			//
			//  エラーの場合、何もしてあげない
			//
		}
		//
		#endregion

		#region "文字列の切り出し"
		//
		//  渡された範囲情報に誤りでもあったら、エラー箇所では空文字列を返す
		//
		private string Substr(int Index, int Width)
		{
			if ((0 <= Index)
			&&  ((Index + Width) <= this._Length)
			)
				return new string(this.Buffer, Index, Width);
			//
			return string.Empty;
		}
		#endregion

		#region "大容量メモリー領域の転送 -UTF16-"
		//
		//  Win32 API で文字数分のメモリーを転送する
		//
		private unsafe static void CopyHelper(char* fpSrc, char* fpDst, int Width)
		{
			// Width counts chars, so the byte count passed is twice Width.
			Win32.RtlCopyMemory(fpDst, fpSrc, Width * sizeof(char));
		}
		#endregion

		#region "指定文字の検索"
		private unsafe static int ScanHelper(char Key, StringBuffer Text, int OfIndex)
		{
			// Length is read once before scanning.
			int Max = Text._Length;
			if (OfIndex >= 0) {
				char* _Buff	= Text.Buffer;
				for (; OfIndex < Max; OfIndex++) {
					if (Key == _Buff[OfIndex])	return OfIndex;
				}
			}
			//
			return -1;
		}
		#endregion

	}//【ＵＴＦ１６のままの文字列バッファ】
	#endregion

	#region "【ＵＴＦ１６のままの文字列リングバッファ】"
	//
	//  【ＵＴＦ１６のままの文字列リングバッファ】
	//
	public sealed class StringQueue : IDisposable
	{
		//----------------------------------------------------------------------
		private const int	DEFAULT_SIZE		= 1024;
		//
		#region "構造体の宣言"
		//
		//  リングバッファの段構造
		//
		private class Segment
		{
			#region "リングバッファの変数の宣言"
			/// <summary>
			/// Fixed-size native block of m_Length chars holding records, each a count char
			/// followed by that many chars.
			/// </summary>
			private readonly	IntPtr	m_Buffer;
			private readonly	int		m_Length;
			/// <summary>
			/// Owning queue, whose m_Head and m_Tail this segment rewrites during switches; null
			/// marks a disposed segment.
			/// </summary>
			private volatile	StringQueue    m_Parent;
			/// <summary>
			/// Next segment in the chain; a recycled segment is reattached at the end.
			/// </summary>
			private volatile	Segment	m_SGNext;
			/// <summary>
			/// Set to 1 by the one writer that switches m_Tail to the next segment; other writers
			/// wait while it is nonzero.
			/// </summary>
			private volatile	int		m_DoGrow;		// 次の段へ切り替え中
			/// <summary>
			/// Set to 1 by the one reader that recycles this segment and moves m_Head on; other
			/// readers wait while it is nonzero.
			/// </summary>
			private volatile	int		m_DoSpin;		// この段を打ち切って次の段へ切り替え中
			/// <summary>
			/// Offset of the next record to read, advanced by compare-exchange.
			/// </summary>
			private volatile	int		m_LoAddr;		// 始点アドレス
			/// <summary>
			/// Offset just past the last reserved record; writers reserve space by compare-exchange
			/// on it, and 0 means nothing was written since the segment was zeroed.
			/// </summary>
			private volatile	int		m_HiAddr;		// 終点アドレス
			#endregion
			//
			#region "空間を確保する"
			internal unsafe Segment(int SegmentSize, StringQueue Parent)
			{
				this.m_Buffer	= Marshal.AllocHGlobal(SegmentSize * sizeof(char));
				// The block is zeroed because a zero count char tells readers that a reserved
				// record is not written yet.
				Win32.RtlZeroMemoryC((char*)this.m_Buffer, SegmentSize);
				this.m_Length	= SegmentSize;
				this.m_Parent	= Parent;
			}
			#endregion

			#region "空間を解放する"
			internal void Dispose()
			{
				this.Dispose(true);
			}
			private void Dispose(bool disposing)
			{
				// m_Parent doubles as the disposed flag so the block is freed only once.
				if (this.m_Parent != null)
				{
					this.m_Parent	= null;
					this.m_SGNext	= null;
					//
					Marshal.FreeHGlobal(this.m_Buffer);
				}
			}
			#endregion

			#region "次を読む"
			internal Segment Next
			{
				get
				{
					return this.m_SGNext;
				}
				set
				{
					this.m_SGNext = value;
				}
			}
			#endregion

			#region "バッファーに書き込む"
			//
			//  先頭に文字数、続けて文字列を書き込む
			//
			internal unsafe bool TryAppend(char* lpSrc, int Length)
			{
				char* _Buff		= ((char*)this.m_Buffer);		// 段のバッファをローカル変数に割り当て
				// When the segment cannot hold the record, one writer wins m_DoGrow through
				// ToTransit, links the spare or a new segment of the same size, points the
				// parent's m_Tail at it and clears m_DoGrow; the writers then return false so
				// Enqueue retries on the new tail.
				SpinWait WT		= new SpinWait();
				//
				if (this.m_DoGrow == 0) {					// 段の切り替え中でなければ（普通は 0 ）
					// Space is reserved by moving m_HiAddr before copying, so concurrent writers
					// get disjoint ranges; with m_HiAddr 10 and a 3-char string, Length becomes 4,
					// m_HiAddr becomes 14 and the record fills offsets 10 to 13.
					Length++;							// 区切り部分も確保しとかんとの
					// A full segment leaves the loop for the switch below; a lost compare-exchange
					// rereads both offsets and retries.
					for (;;) {
						int Addr0		= this.m_LoAddr;		// 始点アドレス
						int Addr1		= this.m_HiAddr;		// 終点アドレス
						//
						if (Length > (this.m_Length - Addr1))	// リング領域の空きが確保したい長さ以下
							break;
						//
						if (Interlocked.CompareExchange(ref this.m_HiAddr, Addr1 + Length, Addr1) == Addr1) {
							//
							//  終点アドレスを更新できた時だけ書き込んで抜ける。
							//
							StringQueue.CopyMemory(_Buff, Addr1, lpSrc, Length - 1);
							// True tells Enqueue the record is stored; false makes Enqueue reread
							// m_Tail and try again.
							return true;
						} else {
							//
							//  終点アドレスを更新する直前に、他者に割り込まれて
							//  参照しておったアドレスが終点アドレスに書かれていない
							//  とき、終点アドレスを更新するとつじつまが合わなくなって
							//  致命的なエラーに陥るんじゃよ。
							//
							WT.SpinOnce();
						}
					}
					//
					//  最終段の残量が足りなくなったから、次の段を確保して
					//  追加先を次の段に切り替える。
					//  次の段を準備する動作中は、他のスレッドを待たせる。
					//
					if (StringQueue.ToTransit(ref this.m_DoGrow)) {	// 設定する事ができたら次の段が必要になったと判断
						//
						if (this.m_SGNext == null)	{				// 次段を確保しておらんかったら確保する。
							//
							this.m_SGNext	= new Segment(this.m_Length, this.m_Parent);
						}
						//
						this.m_Parent.m_Tail	= this.m_SGNext;
						//
						this.m_DoGrow	= 0;				// 段切り替えの記録をクリア
						//
						return false;			// 次の段で追加し直してもらう
					} else {
						//
						//  他のスレッドが切り替え中なので、スピンをやり直す。
						//
						WT.Reset();
					}
				}
				//
				//  段切り替え動作中なら、切り替えが終わるまで待つ
				//
				do {
					// Writers arriving during a switch, or losing the race for m_DoGrow, spin
					// until it clears and then return false to retry on the new tail.
					WT.SpinOnce();
				} while (this.m_DoGrow != 0);	// 追加先が次の段に切り替わるまで待つ
				//
				return false;
			}
			#endregion

			#region "読込＋領域解放する"
			//
			//  bRemove が true なら取り出し、false なら参照するだけ
			//
			internal unsafe bool TryTake(IStringBuffer Data, bool bRemove)
			{
				// Reads one record at m_LoAddr: with bRemove the start offset moves past the count
				// char and the chars, otherwise it stays and the compare-exchange only confirms no
				// other reader moved it.
				char* _Buff		= ((char*)this.m_Buffer);	// 段のバッファをローカル変数に割り当て
				SpinWait WT		= new SpinWait();
				// WT paces retries after a lost compare-exchange; WT2 paces waits for a writer or
				// a recycling reader.
				SpinWait WT2	= new SpinWait();
				//
				int Addr1		= 0;					// 終点アドレス
				int Addr0		= 0;					// 始点アドレス
				int SrcInfo		= 0;					// バッファーから転記する文字数確認の作業用
				int NewAddr0;
				//
				if (this.m_DoSpin == 0) {					// 段の切り替え中でなければ（普通は 0 ）
					for (;;) {								// ループを抜けるまで繰返し、ダメなら他のスレッドに制御を渡すんじゃよ。
						//
						// ＜メモ＞
						//
						//  終点アドレスは他のスレッドが参照中に他のスレッドが追記処理したら
						//  ちぃと参照の結果がおかしくなるからの。
						//
						Addr1		= this.m_HiAddr;			// 終点アドレス
						//
						Addr0		= NewAddr0 = this.m_LoAddr;		// 始点アドレス
						// Start at or past end means every reserved record here was read; the
						// segment below is taken over only if it exists and has been written to,
						// otherwise false is returned.
						if (Addr0 >= Addr1)						// リングが空き
							break;
						//
						//  文字数がまだ書き込まれておらんかったら、書き込まれるまでスピンする。
						//
						SrcInfo		= _Buff[Addr0];			// 文字列終点確認
						// A zero count means a writer reserved the slot but has not finished; the
						// wait gives up with false if this segment is being recycled or was reset
						// to m_HiAddr 0, so the caller starts over at the current head.
						if (SrcInfo == 0) {
							do {
								WT2.SpinOnce();
								if (this.m_DoSpin != 0) {		// スピンに入っていれば
									do {					// 場外からやってきた連中に任せる
										WT2.SpinOnce();
									} while (this.m_DoSpin != 0);
									return false;
								}
								//
								if (this.m_HiAddr == 0)
									return false;			// 次が来るかもしれないから、
															// ここはスルーして終わる。
								//
								SrcInfo = _Buff[Addr0];		// 終わりの読み直し
							} while (SrcInfo == 0);			// 0 以外になったよ
							WT2.Reset();
						}
						if (bRemove) {
							// A count of 3 at offset 10 moves the start to 14, the next record's
							// count char.
							NewAddr0 += (1 + SrcInfo);
						}
						//
						// The record is copied before the start moves: once it has moved, another
						// reader may drain and zero this segment. A failed exchange copies again.
						Data.Set(_Buff, Addr0 + 1, SrcInfo);
						if (Interlocked.CompareExchange(ref this.m_LoAddr, NewAddr0, Addr0) == Addr0) {
							//
							//  始点アドレスを更新できた時だけ抜ける。
							//
							return true;
						} else {
							//
							//  始点アドレスを更新する直前に、他者に割り込まれて
							//  参照しておったアドレスが始点アドレスに書かれていない
							//  とき、始点アドレスを更新するとつじつまが合わなくなって
							//  致命的なエラーに陥るんじゃよ。
							//
							WT.SpinOnce();
						}
					}
					//
					Segment NextSeg = this.m_SGNext;			// まずは次段に切り替えられるか試してみる
					//
					if ((NextSeg == null)					// 次段が存在していなかったら
					||  (NextSeg.m_HiAddr == 0))			// 次段が未使用だったら
						return false;						// 次段は空きじゃった残念と返す
					//
					if (StringQueue.ToTransit(ref this.m_DoSpin)) {	// 切り替え中にできたら
						//
						//  読込対象の先頭を次段に切り替えて、この段を空にして
						//  最終段のリンクに仕込んで終わる
						//
						this.m_SGNext		= null;					// 次段のリンクを外して
						// The segment is reset and zeroed before it is relinked, so when writers
						// reach it again its offsets start at 0 and every count char reads as
						// unwritten.
						this.m_LoAddr		= this.m_HiAddr = 0;			// この段の始点、終点アドレスを0にする
						Win32.RtlZeroMemoryC(_Buff, this.m_Length);	// この段の文字列を NULL で埋める
						//
						Segment Tail		= NextSeg;				// 次段の情報を取得して
						// Walks to the current last segment so the recycled one becomes the spare
						// after it.
						while (Tail.m_SGNext != null)					// 次段に次段が確保されているかしらん
							Tail	= Tail.m_SGNext;					// 最終段を確認する。
						Tail.m_SGNext		= this;					// 最終段のリンクに、今の段を仕込む
						//
						this.m_Parent.m_Head = NextSeg;					// 読込対象の先頭を次段に設定
						this.m_DoSpin		= 0;						// 切り替え中の記録をクリア
						//
						return false;
					}
				}
				//
				do {
					// Readers arriving while m_DoSpin is set, or losing the race for it, wait for
					// the switch to finish and return false.
					WT2.SpinOnce();
				} while (this.m_DoSpin != 0);	// 次段への切り替えが終わるまで待つ
				//
				return false;
			}
			#endregion
		}
		#endregion

		#region "変数の宣言"
		/// <summary>
		/// Readers take records from m_Head and writers add them at m_Tail; both name the same
		/// segment until the first one fills.
		/// </summary>
		private volatile Segment	m_Head;
		private volatile Segment	m_Tail;
		//
		private int		m_Used;
		#endregion

		#region "生成"
		//
		//  空間サイズを指定するコンストラクタ
		//
		public StringQueue() : this(DEFAULT_SIZE)
		{
		}
		public StringQueue(int SegmentSize)
		{
			// Rounds up to a multiple of eight chars, so 1000 stays 1000 and 1001 becomes 1008; a
			// spare second segment is linked at once so the first switch needs no allocation.
			SegmentSize		= (SegmentSize + 7) / 8 * 8;
			this.m_Head = this.m_Tail = new Segment(SegmentSize, this);
			this.m_Head.Next = new Segment(SegmentSize, this);
		}
		#endregion

		#region "消滅"
		//
		//  空間を開放してしまう
		//
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
		//
		//  空間を開放する
		//
		private void Dispose(bool disposing)
		{
			// Frees the segments reachable from m_Head, which include recycled ones because they
			// are relinked at the end of the chain.
			Segment Temp = this.m_Head;
			if (Temp != null)
			{
				do
				{
					// Segment.Dispose clears the link, so the next one is taken first.
					Segment Next = Temp.Next;
					Temp.Dispose();
					Temp = Next;
				} while (Temp != null);
				//
				this.m_Tail	= null;
				this.m_Head	= null;
			}
		}
		#endregion

		#region "空かどうか"
		public bool	IsEmpty
		{
			get
			{
				// m_Used counts strings enqueued but not yet dequeued; it is raised before the
				// record is written, so it may count a string no reader can see yet.
				return Interlocked.Add(ref this.m_Used, 0) == 0;
			}
		}
		#endregion

		#region "キュー ＝＝＞ 配列"
		//
		// EnQueue の処理
		//
		public unsafe void Enqueue(string Data)
		{
			// Raising m_Used before writing keeps a concurrent TryDequeue retrying until the
			// record appears instead of reporting empty.
			Segment Tail = null;
			int Length = Data.Length;
			//
			Interlocked.Increment(ref this.m_Used);
			//
			fixed (char* lpSrc = Data)
			{
				//新たなセグメントオブジェクトを参照して
				do
				{
					// m_Tail is reread on each attempt because TryAppend returns false after the
					// tail has moved to the next segment.
					Tail = this.m_Tail;
				}
				//新たなセグメントオブジェクトを参照して、追加成功を記憶する
				while (!Tail.TryAppend(lpSrc, Length));
			}
		}
		public unsafe void Enqueue(IStringBuffer Data)
		{
			Segment Tail = null;
			// Chars are read from Data's native buffer, so Data must not change or be reallocated
			// until Enqueue returns.
			char* lpSrc = Data.Buffer;
			int Length = Data.Length;
			//
			Interlocked.Increment(ref this.m_Used);
			//
			//新たなセグメントオブジェクトを参照して
			do
			{
				Tail = this.m_Tail;
			}
			//新たなセグメントオブジェクトを参照して、追加成功を記憶する
			while (!Tail.TryAppend(lpSrc, Length));
		}
		#endregion

		#region "配列 ＝＝＞ キュー"
		//
		//  DeQueue 又は Peek の処理
		//
		//  取り出せなかったら Data をクリアして false を返す
		//
		public bool TryDequeue(IStringBuffer Data)
		{
			// Retries while m_Used is nonzero, which covers a record still being written and a
			// head segment being recycled; the counter falls only after a successful take.
			do {
				if (this.m_Head.TryTake(Data, true)) {
					Interlocked.Decrement(ref this.m_Used);
					return true;
				}
			} while (Interlocked.Add(ref this.m_Used, 0) != 0);
			Data.Clear();
			return false;
		}
		public bool TryPeek(IStringBuffer Data)
		{
			// Same retry rule as TryDequeue, but the record stays queued and m_Used is untouched.
			do {
				if (this.m_Head.TryTake(Data, false)) {
					return true;
				}
			} while (Interlocked.Add(ref this.m_Used, 0) != 0);
			//キューが空なので指定のバッファをクリア
			Data.Clear();
			return false;
		}
		#endregion

		#region "状態を遷移させる"
		/// <summary>
		/// 0 から 1 に遷移できたら true を返す
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static bool ToTransit(ref int Model)
		{
			// Only one caller can move a flag from 0 to 1; it owns the switch until it writes 0
			// back.
			return Interlocked.CompareExchange(ref Model, 1, 0) == 0;
		}
		#endregion

		#region "データ領域に書き込む"
		/// <summary>
		/// データ領域に文字数と文字列を書き込む
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private unsafe static void CopyMemory(char* Buff, int addr, char* lpData, int cwData)
		{
			// Chars go to addr + 1 first and the count char at addr last, since a nonzero count
			// tells readers the record is complete; the count is a 16-bit value.
			char* Data = Buff + addr;
			Win32.RtlCopyChars(Data+1, lpData, cwData);
			*(ushort*)(Data) = (ushort)cwData;
		}
		#endregion

	}//【ＵＴＦ１６のままの文字列リングバッファ】
	#endregion

	#region "【UTF16のままの文字列を扱うクラス】"
	//
	//  【UTF16のままの文字列を扱うクラス】
	//
	public static class WideString
	{
		#region "ワイド英数変換"
		/// <summary>
		/// Maps each decimal digit to its full-width form by adding its low four bits to '０'; '7'
		/// is 0x37, low bits 7, giving '７'.
		/// </summary>
		public static string ToWideNumber(byte Value)
		{
			string Wide	= string.Empty;
			//
			string Number	= Value.ToString();
			for (int i=0; i<Number.Length; i++) {
				char Data = Number[i];
				Wide = Wide + (((char)('０' + (Data & 0xf))).ToString());
			}
			return Wide;
		}

		/// <summary>
		/// A single-argument call such as ToWideNumber(5) binds to this overload, since C# prefers
		/// the candidate that needs no default argument.
		/// </summary>
		public static string ToWideNumber(int Value)
		{
			string Wide	= string.Empty;
			//
			string Number	= Value.ToString();
			for (int i=0; i<Number.Length; i++) {
				char Data = Number[i];
				Wide = Wide + (((char)('０' + (Data & 0xf))).ToString());
			}
			return Wide;
		}
		/// <summary>
		/// Digits of the string from ToString are rewritten in place, leaving ',' and '-' alone;
		/// 1234 with AllowThousands gives "1,234" and then "１,２３４".
		/// </summary>
		public unsafe static string ToWideNumber(int Value, bool AllowThousands = false)
		{
			string Number;
			if (AllowThousands) {
				Number		= Value.ToString("N0");
			} else {
				Number		= Value.ToString();
			}
			//
			fixed (char* Data=Number) {
				int SrcInfo;
				for (int i=0; i<Number.Length; i++) {
					SrcInfo = Data[i];
					//
					//  半角から全角
					//
					if ((SrcInfo != ',')  &&  (SrcInfo != '-'))
						Data[i] = (char)('０' + (SrcInfo & 0xf));
				}
			}
			return Number;
		}
		/// <summary>
		/// Same as the int overload, for long values.
		/// </summary>
		public unsafe static string ToWideNumber(long Value, bool AllowThousands = false)
		{
			string Number;
			if (AllowThousands) {
				Number		= Value.ToString("N0");
			} else {
				Number		= Value.ToString();
			}
			//
			fixed (char* Data=Number) {
				int SrcInfo;
				for (int i=0; i<Number.Length; i++) {
					SrcInfo	= Data[i];
					//
					//  半角から全角
					//
					if ((SrcInfo != ',')  &&  (SrcInfo != '-'))
						Data[i] = (char)('０' + (SrcInfo & 0xf));
				}
			}
			return Number;
		}
		#endregion

		#region "サロゲートペア対応"
		//
		//  文字列の表示幅を半角単位で数える。
		//  テキスト要素（サロゲートペアも１文字）ごとに先頭の文字コードで判定し、
		//    0x0000～0x00FF、0xFF61～0xFF9F、0xFFE8～0xFFEE は半角（１）
		//    その他は全角（２）
		//  とする。
		//
		public static int GetHalfWordsLength(string Text)
		{
			// Counts per text element, so a surrogate pair is judged once by its first code unit
			// and counts 2; "Aあ" gives 1 + 2 = 3.
			int MaxLength	= 0;
			//
			if (Text.Length > 0) {
				TextElementEnumerator allUnicode = StringInfo.GetTextElementEnumerator(Text);
				//
				int Code	= 0;
				while (allUnicode.MoveNext()) {
					Code = ((string)allUnicode.Current)[0];
					//
					if (Code < 0x100)
						MaxLength++;	// 半角
					else if (Code >= 0xff61 && 0xff9f >= Code)
						MaxLength++;	// 半角
					else if (Code >= 0xffe8 && 0xffee >= Code)
						MaxLength++;	// 半角
					else
						MaxLength += 2;	// 全角
				}
			}
			return MaxLength;
		}
		#endregion

	}//【UTF16のままの文字列を扱うクラス】
	#endregion

	#region "【起動時にショートカットを作る】"
	//
	//  【起動時にショートカットを作る】
	//
	public static class ShortcutHelper
	{
		/// <summary>
		/// Names start with a backslash because they are appended directly to the desktop folder
		/// path.
		/// </summary>
		public const string LNKNAME_INSTALLDATABASE_64 = @"\①６４ﾋﾞｯﾄＤＢ管理ｼｽﾃﾑのインストール.lnk";
		public const string LNKNAME_INSTALLDATABASE_32 = @"\①３２ﾋﾞｯﾄＤＢ管理ｼｽﾃﾑのインストール.lnk";
		public const string LNKNAME_DBCONNECTION = @"\②ＤＢ管理システムとの接続設定.lnk";
		public const string LNKNAME_MYDBSETUP = @"\③減価償却ＤＢのセットアップ.lnk";
		public const string LNKNAME_APPSTART = @"\減価償却支援システムの起動.lnk";
		public const string LNKNAME_DOCFOLDER = @"\減価償却支援システムのドキュメント.lnk";
		/// <summary>
		/// Appended to the folder two levels above the target file, see ShowShortcutICONToDesktop.
		/// </summary>
		private const string APPCONFIG	= @"\BIN\減価償却.exe.config";
		//
		public static void ShowShortcutICONToDesktop(
							string LinkName,
							string EXEPathName,
							string ICONFileNameOrResourceIndex,
							string Comment,
							bool SQLBatch = false)
		{
			//デスクトップのフォルダパス＋ショートカットの名前
			string lnkPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + LinkName;
			//WSHを使う
			var shell = new IWshRuntimeLibrary.WshShell();
			//ショートカットを作成する
			var link = shell.CreateShortcut(lnkPath) as IWshRuntimeLibrary.IWshShortcut;
			// The shortcut is written through the WSH COM object; with SQLBatch set, server, user
			// ID and password from the DBConnection connection string become its arguments.
			string Args	= string.Empty;
			//
			if (SQLBatch) {
				//
				//  .exe.config の [<connectionStrings>] にある
				//  [DBConnection] の接続文字列を取得する
				//
				string	ConfigPath	= EXEPathName.Substring(0, EXEPathName.LastIndexOf('\\'));
						// Drops the file name and one more folder, then adds APPCONFIG;
						// D:\A\B\x.bat gives the config file under D:\A\BIN.
						ConfigPath	= ConfigPath.Substring(0, ConfigPath.LastIndexOf('\\')) + APPCONFIG;
				//
				ExeConfigurationFileMap configFileMap = new ExeConfigurationFileMap { ExeConfigFilename = ConfigPath};
				//
				string SQLText = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None).ConnectionStrings.ConnectionStrings["DBConnection"].ConnectionString;

				//
				//  ショートカットの[リンク先]の引数にサーバー名、ユーザーIDとパスワードを渡す
				//
				//  　サーバー名　　"Server=" の後ろの ':' の次から ',' の前まで
				//  　ユーザーID　　"UID=" の後ろから ';' の前まで（無ければ末尾まで）
				//  　パスワード　　"PWD=" の後ろから ';' の前まで（無ければ末尾まで）
				//
				int SearchFrom = 0;
				int NextSemicolon = 0;
				//
				SearchFrom = SQLText.IndexOf("Server=") + 7;
				SearchFrom = SQLText.IndexOf(':', SearchFrom) + 1;
				NextSemicolon = SQLText.IndexOf(',', SearchFrom);
				// Each value is added with a leading space, so Args reads " server user password".
				Args =  Args + " " + SQLText.Substring(SearchFrom, NextSemicolon - SearchFrom);
				//
				SearchFrom = SQLText.IndexOf("UID=") + 4;
				NextSemicolon = SQLText.IndexOf(';', SearchFrom);
				// UID and PWD values end at the next ';' or, when none follows, at the end of the
				// string.
				if (NextSemicolon < 0) {
					NextSemicolon = SQLText.Length;
				}
				Args =  Args + " " + SQLText.Substring(SearchFrom, NextSemicolon - SearchFrom);

				SearchFrom = SQLText.IndexOf("PWD=") + 4;
				NextSemicolon = SQLText.IndexOf(';', SearchFrom);
				if (NextSemicolon < 0)
					NextSemicolon = SQLText.Length;
				Args =  Args + " " + SQLText.Substring(SearchFrom, NextSemicolon - SearchFrom);
			}
			//
			//  Exeのパスを設定する（とってもとっても大切）
			//
			link.TargetPath = EXEPathName;
			//  Exeの作業ディレクトリ
			link.WorkingDirectory = Path.GetDirectoryName(EXEPathName);
			// An empty string leaves the shortcut's default icon.
			if (ICONFileNameOrResourceIndex != string.Empty)
			{
				//ICOアイコン
				link.IconLocation = ICONFileNameOrResourceIndex;
			}
			//
			link.WindowStyle = 1;			//起動時の大きさ
			//
			link.Description = Comment;		//コメント（ショートカットのプロパティのヤツじゃ）
			//
			//  [ＤＢ管理システムとの接続設定.lnk]で渡すサーバー情報
			//
			if (SQLBatch) {
				link.Arguments = Args;
			}
			//
			link.Save();

			//WSHを解放する
			Marshal.ReleaseComObject(link);
			// Both COM objects are released explicitly after Save rather than left to their
			// runtime wrappers.
			Marshal.ReleaseComObject(shell);
		}

		/// <summary>
		/// Deletes the desktop shortcut when it exists; a missing file is not an error.
		/// </summary>
		public static void DropShortcutICONFromDesktop(string LinkName)
		{
			//デスクトップのフォルダパス＋ショートカットの名前
			string lnkPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + LinkName;
			//ファイルが作成済みであったら
			if(File.Exists(lnkPath) == true)
			{
				//削除する。
				File.Delete(lnkPath);
			}
		}
	}//【起動時にショートカットを作る】
	#endregion

	#region "【起動ファイルのアイコン所得】"
	//
	//  【起動ファイルのアイコン所得】
	//
	//
	public static class EXEIcon
	{
		/// <summary>
		/// Cached for the process and shared by every form passed to SetIcon until Destroy.
		/// </summary>
		private static Icon _EXEIcon;

		public static void SetIcon(Form ToForm)
		{
			if (_EXEIcon == null) {

				Win32.SHFILEINFO SHFileInfo = new Win32.SHFILEINFO();

				// Asks the shell for the small icon of the running executable; a zero return falls
				// back to SystemIcons.Application.
				_EXEIcon = (Win32.SHGetFileInfo(
						Application.ExecutablePath,
						0,
						ref SHFileInfo,
						Marshal.SizeOf(SHFileInfo),
						Win32.SHGFI.ICON | Win32.SHGFI.SMALLICON) != IntPtr.Zero)?
								Icon.FromHandle(SHFileInfo.hIcon) :
								SystemIcons.Application;
			}
			//
			ToForm.Icon	= _EXEIcon;
		}
		//
		public static void Destroy()
		{
			if (_EXEIcon != null) {
				// Only a handle obtained from SHGetFileInfo is destroyed, not the system fallback;
				// clearing the field lets the next SetIcon fetch again.
				if (!(_EXEIcon.Equals(SystemIcons.Application)))
					Win32.DestroyIcon(_EXEIcon.Handle);
				//
				_EXEIcon = null;
			}
		}
	}//【起動ファイルのアイコン所得】
	#endregion

	#region "【起動ファイルを起動する】"
	//
	//  【起動ファイルを起動する】
	//
	public static class Execute
	{

		//
		//  コマンドプロンプト経由でファイルを実行し、終了コードを返します
		//
		public static int CMDFile(string FileName, string Params, bool WaitExit = true)
		{
			ProcessStartInfo pStart = new ProcessStartInfo();
			int ExitCode	= 0;

			// Runs through the command interpreter named by ComSpec with /c, so it ends when the
			// command finishes; no window is created and shell execution is off.
			pStart.FileName = Environment.GetEnvironmentVariable("ComSpec");
			pStart.CreateNoWindow = true;
			pStart.UseShellExecute = false;

			// FileName and the trimmed Params are joined with one space and no added quoting.
			pStart.Arguments = "/c " + FileName + " " + Params.Trim();

			Process cmdProcess = Process.Start(pStart);

			// Without waiting, the exit code is not read and 0 is returned; Close and Dispose
			// release the Process object, not the child process.
			if (WaitExit) {
				cmdProcess.WaitForExit();
				ExitCode = cmdProcess.ExitCode;
			}
			cmdProcess.Close();
			cmdProcess.Dispose();

			return ExitCode;
		}
	}//【起動ファイルを起動する】
	#endregion
}
